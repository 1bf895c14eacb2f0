// What names this server's own files: the port it serves.
public static class WEStatusFile
{
    /// <summary>The dedicated server's port (0 elsewhere), so servers sharing a machine keep apart logs.</summary>
    public static int Port;
}
