// Rates of the network protocol.
public static class WEProto
{
    /// <summary>Snapshots a second from the host (soldiers, vehicles and drones).</summary>
    public const float SnapshotHz = 20f;
}
