// Stand-in for the game's web site: it answers, on 127.0.0.1, the four API paths that the game
// asks (player id, game admin, private-server team, VIP tags) from a data file that a person
// edits (site.txt), in the forms the game's callers parse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

static class Program
{
    static string data = "stubs/Site/site.txt";

    static int Main(string[] args)
    {
        int port = 8780;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--data") data = args[++i];
            else if (args[i] == "--port") port = int.Parse(args[++i]);
        }
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("site stand-in on http://127.0.0.1:" + port + "/ from " + Path.GetFullPath(data));
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            string reply = Answer(c.Request.Url.AbsolutePath, c.Request.QueryString);
            Console.WriteLine(c.Request.Url.PathAndQuery + " -> " + (reply ?? "404").Replace("\n", " "));
            c.Response.StatusCode = reply == null ? 404 : 200;
            byte[] body = Encoding.UTF8.GetBytes(reply ?? "not found");
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }

    // The lines of the data file that start with that word, the word left off.
    static List<string[]> Facts(string kind) => File.ReadAllLines(data)
        .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        .Where(f => f.Length > 1 && f[0] == kind).Select(f => f.Skip(1).ToArray()).ToList();

    static string Of(string kind, string device) => Facts(kind).Where(f => f[0] == device && f.Length > 1).Select(f => f[1]).LastOrDefault();

    static string Answer(string path, System.Collections.Specialized.NameValueCollection q)
    {
        switch (path)
        {
            case "/api/social/who":
                return "{\"pid\":\"" + (Of("player", q["tag"]) ?? "") + "\"}";
            case "/api/game_admin":
                return "{\"admin\":" + (Facts("admin").Any(f => f[0] == q["device"]) ? "true" : "false") + "}";
            case "/api/onelife_access":
                string team = Of("team", q["device"]);
                return team != null ? "{\"ok\":true,\"team\":\"" + team + "\"}"
                    : "{\"ok\":false,\"why\":\"" + (Of("refuse", q["device"]) ?? "nolink") + "\"}";
            case "/api/vip_tags":
                return string.Concat(Facts("vip").Select(f => f[0] + "\n"));
        }
        return null;
    }
}
