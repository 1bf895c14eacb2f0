using System;

// Where the game finds its servers, and the launch flags it reads.
public static class WEConfig
{
    /// <summary>Host of the official servers and of the friends' relay: this machine unless the
    /// game is started with "-weaddr HOST".</summary>
    public static string Server = Arg("-weaddr") ?? "127.0.0.1";

    /// <summary>Ports of the official servers on Server, one card each in the server list.</summary>
    public static readonly int[] ServerPorts = { 7777, 7779 };

    /// <summary>An address of the game's web site, or the same path and query on the site that
    /// "-wesite URL" names when the game is started with it.</summary>
    public static string Site(string url)
    {
        string site = Arg("-wesite");
        return string.IsNullOrEmpty(site) ? url : site.TrimEnd('/') + new Uri(url).PathAndQuery;
    }

    /// <summary>The word after a launch flag: "" when the flag has none, null without the flag.</summary>
    public static string Arg(string flag)
    {
        string[] args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, flag);
        if (i < 0) return null;
        return i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[i + 1] : "";
    }
}
