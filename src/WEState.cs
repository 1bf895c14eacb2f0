/// <summary>Where the network session stands.</summary>
public enum WEState
{
    Offline,
    Lobby,
    InGame
}
