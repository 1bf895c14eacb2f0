// The player: a stand-in for the Unity player. Loads Assembly-CSharp, starts it as the Unity player
// does, runs its frames and reads scripted input (see README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        string script = null, scene = "Boot", data = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--script": script = args[++i]; break;
                case "--scene": scene = args[++i]; break;
                case "--data": data = args[++i]; break;
                case "--mic": Microphone.Feed = Path.GetFullPath(args[++i]); break;
                case "--screen":
                    var wh = args[++i].Split('x');
                    Screen.W = int.Parse(wh[0]); Screen.H = int.Parse(wh[1]);
                    break;
                case "-batchmode": Application.BatchMode = true; break;
                case "-platform":
                    if (i + 1 < args.Length && args[i + 1].Equals("android", StringComparison.OrdinalIgnoreCase)) { Application.Platform = RuntimePlatform.Android; i++; }
                    break;
            }
        }
        Application.ProjectFolder = FindProject();
        Application.DataFolder = Path.GetFullPath(data ?? ".player");
        Directory.CreateDirectory(Application.DataFolder);

        var game = Assembly.Load("Assembly-CSharp");
        var runner = new Runner();
        TextReader input = script != null ? new StreamReader(script) : Console.In;
        try
        {
            Engine.Boot(game, scene);
            string line;
            while (!Engine.Quitting && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.Out.WriteLine("> " + line);
                runner.Do(line);
            }
            if (!Engine.Quitting) Application.Quit();
        }
        finally { Console.Out.Flush(); }
        Console.Out.WriteLine($"[player] {Time.frameCount} frames, {Debug.Exceptions} exceptions, {Debug.Errors} errors logged");
        return 0;
    }

    // The repository: the folder holding Program.sln, above the working folder or the player.
    static string FindProject()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Program.sln"))) return d.FullName;
        return Directory.GetCurrentDirectory();
    }
}

sealed class Runner
{
    void Frames(int n) { for (int i = 0; i < n && !Engine.Quitting; i++) Engine.Frame(); }

    static string Quoted(string s)
    {
        int a = s.IndexOf('"'), b = s.LastIndexOf('"');
        return a >= 0 && b > a ? s.Substring(a + 1, b - a - 1) : s;
    }
    static KeyCode Key(string name)
    {
        if (Enum.TryParse(name, true, out KeyCode k)) return k;
        throw new ArgumentException("unknown key " + name);
    }
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    internal void Do(string line)
    {
        var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (p[0])
            {
                case "wait":
                    if (p[1].EndsWith("s")) Frames((int)Math.Round(F(p[1].TrimEnd('s')) * 60f));
                    else Frames(int.Parse(p[1]));
                    break;
                case "key":
                    if (p[1] == "down") InputState.KeyDown(Key(p[2])); else InputState.KeyUp(Key(p[2]));
                    Frames(1);
                    break;
                case "press":
                    InputState.KeyDown(Key(p[1])); Frames(1);
                    InputState.KeyUp(Key(p[1])); Frames(1);
                    break;
                case "mouse":
                    InputState.MoveMouse(new Vector2(F(p[1]), F(p[2]))); Frames(1);
                    break;
                case "click":
                    Vector2 at;
                    if (line.Contains('"'))
                    {
                        string text = Quoted(line);
                        var hits = ScreenRecord.Last.Where(e => e.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                        if (hits.Count == 0) { Console.Out.WriteLine($"[player] nothing on screen reads \"{text}\""); return; }
                        var e0 = hits.FirstOrDefault(e => e.Clickable);
                        if (e0.Text == null) e0 = hits[0];
                        at = new Vector2(e0.Rect.center.x, Screen.height - e0.Rect.center.y);
                    }
                    else at = new Vector2(F(p[1]), F(p[2]));
                    InputState.MoveMouse(at); Frames(1);
                    InputState.KeyDown(KeyCode.Mouse0); Frames(1);
                    InputState.KeyUp(KeyCode.Mouse0); Frames(1);
                    break;
                case "type":
                    InputState.Type(Quoted(line)); Frames(1);
                    break;
                case "touch":
                    Touch(p[1], int.Parse(p[2]), new Vector2(F(p[3]), F(p[4])));
                    Frames(1);
                    break;
                case "screen": PrintScreen(); break;
                case "tree": PrintTree(p.Length > 1 ? string.Join(" ", p.Skip(1)) : null); break;
                case "quit": Application.Quit(); break;
                default: Console.Out.WriteLine("[player] unknown command: " + p[0]); break;
            }
        }
        catch (Exception e) when (!(e is OutOfMemoryException))
        {
            Console.Out.WriteLine("[player] " + e.Message);
        }
    }

    static void Touch(string what, int id, Vector2 pos)
    {
        var list = InputState.Touches;
        int i = list.FindIndex(t => t.fingerId == id);
        var t = i >= 0 ? list[i] : new Touch { fingerId = id, position = pos, tapCount = 1 };
        t.deltaPosition = pos - t.position;
        t.position = pos;
        t.phase = what == "down" ? TouchPhase.Began : what == "move" ? TouchPhase.Moved : TouchPhase.Ended;
        if (i >= 0) list[i] = t; else list.Add(t);
        InputState.MousePosition = pos;
    }

    static void PrintScreen()
    {
        Console.Out.WriteLine($"[screen] {SceneManager.GetActiveScene().name}, frame {Time.frameCount}, {ScreenRecord.Last.Count} items");
        foreach (var e in ScreenRecord.Last)
        {
            var r = e.Rect;
            Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,-7} ({1:0},{2:0} {3:0}x{4:0}) {5}",
                e.Kind, r.x, r.y, r.width, r.height, e.Text.Replace("\n", " | ")));
        }
    }

    static void PrintTree(string under)
    {
        var roots = Engine.AllGameObjects().Where(g => g.transform.parent == null).ToList();
        if (under != null)
        {
            var hit = Engine.AllGameObjects().FirstOrDefault(g => g.name == under);
            if (hit == null) { Console.Out.WriteLine($"[player] no object named {under}"); return; }
            roots = new() { hit };
        }
        Console.Out.WriteLine($"[tree] {SceneManager.GetActiveScene().name}, {roots.Count} roots");
        foreach (var g in roots) Print(g, 1);
    }
    static void Print(GameObject g, int depth)
    {
        var comps = string.Join(", ", g.GetComponents<Component>().Where(c => !(c is Transform) || c is RectTransform).Select(c => c.GetType().Name));
        Console.Out.WriteLine(new string(' ', depth * 2) + g.name + (g.activeSelf ? "" : " (inactive)") + (comps.Length > 0 ? " [" + comps + "]" : ""));
        foreach (Transform c in g.transform) Print(c.gameObject, depth + 1);
    }
}
