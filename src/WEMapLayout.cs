using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// The editable plan of a generated map. Every object the build places is given an id, its kind
/// and a running number in the order the seeded build places it, so the same object has the
/// same id on every build. A layout file for the map can move any of them (a new position and
/// yaw) or take it out: the artist's file shipped in Resources/DordaLin/Layout/&lt;map&gt;, then
/// the map editor's file layout_&lt;map&gt;.txt in the data folder, whose lines win.
/// </summary>
/// <remarks>
/// One line per object: "id x y z yaw" moves it, "id -" removes it; '#' starts a comment.
/// </remarks>
public static class WEMapLayout
{
    public class Entry
    {
        public string Id;
        public string Kind;
        public string Model;
        public Vector3 Pos;
        public float Yaw;
        /// <summary>The placed object and its separate collider, for objects registered by Add.</summary>
        public GameObject Go;
        public Transform Col;
    }

    struct Edit
    {
        public bool Remove;
        public Vector3 Pos;
        public float Yaw;
    }

    /// <summary>Everything placed in this build, with where it ended up.</summary>
    public static readonly List<Entry> Entries = new List<Entry>();

    static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
    static readonly Dictionary<string, Edit> edits = new Dictionary<string, Edit>();
    static string editsOf;

    /// <summary>Starts the plan of a new build of the map: ids count from one again and the map's
    /// layout files are read.</summary>
    public static void Begin(string map)
    {
        Entries.Clear();
        counts.Clear();
        // Read afresh: the map editor may have written its file since the last build.
        editsOf = null;
        Load(map);
    }

    /// <summary>The next id of a kind: "HOUSE-1", "HOUSE-2"...</summary>
    public static string NextId(string kind)
    {
        int n;
        counts.TryGetValue(kind ?? "", out n);
        counts[kind ?? ""] = ++n;
        return (kind ?? "") + "-" + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The layout's word on one object: false when it is taken out, otherwise pos and yaw
    /// are replaced when the layout moves it.</summary>
    public static bool Override(string map, string id, ref Vector3 pos, ref float yaw)
    {
        Load(map);
        Edit e;
        if (id == null || !edits.TryGetValue(id, out e)) return true;
        if (e.Remove) return false;
        pos = e.Pos;
        yaw = e.Yaw;
        return true;
    }

    /// <summary>Registers a placed object (and the collider that stands apart from it) under the
    /// next id of its kind; ApplyOverrides moves or removes it later.</summary>
    public static void Add(GameObject go, string kind, string model, Transform col = null)
    {
        if (!go) return;
        Entries.Add(new Entry
        {
            Id = NextId(kind), Kind = kind, Model = model,
            Pos = go.transform.position, Yaw = go.transform.eulerAngles.y,
            Go = go, Col = col,
        });
    }

    /// <summary>Applies the map's layout to the objects registered under root: each is moved to
    /// its new place and turned by the change of yaw (its collider with it), or destroyed.</summary>
    public static void ApplyOverrides(string map, Transform root)
    {
        Load(map);
        int moved = 0, removed = 0;
        foreach (Entry e in Entries)
        {
            if (!e.Go || (root && !e.Go.transform.IsChildOf(root))) continue;
            Vector3 pos = e.Pos;
            float yaw = e.Yaw;
            if (!Override(map, e.Id, ref pos, ref yaw))
            {
                Object.Destroy(e.Go);
                if (e.Col) Object.Destroy(e.Col.gameObject);
                e.Go = null;
                removed++;
                continue;
            }
            if (pos == e.Pos && Mathf.Abs(Mathf.DeltaAngle(yaw, e.Yaw)) < 0.01f) continue;
            Quaternion turn = Quaternion.Euler(0f, yaw - e.Yaw, 0f);
            foreach (Transform t in new[] { e.Go.transform, e.Col })
            {
                if (!t) continue;
                // A collider keeps its offset from the object, turned with it.
                Vector3 rel = t.position - e.Pos;
                t.SetPositionAndRotation(pos + turn * rel, turn * t.rotation);
            }
            e.Pos = pos;
            e.Yaw = yaw;
            moved++;
        }
        if (moved + removed > 0)
            Debug.Log("[WE] plan de " + map + " : " + moved + " objets déplacés, " + removed + " retirés");
    }

    /// <summary>Reads the layout files of a map, once per map.</summary>
    static void Load(string map)
    {
        if (map == editsOf) return;
        editsOf = map;
        edits.Clear();
        if (string.IsNullOrEmpty(map)) return;
        TextAsset shipped = null;
        try { shipped = Resources.Load<TextAsset>("DordaLin/Layout/" + map); } catch { }
        if (shipped) Parse(shipped.text);
        string local = Path.Combine(Application.persistentDataPath, "layout_" + map + ".txt");
        try { if (File.Exists(local)) Parse(File.ReadAllText(local)); }
        catch (System.Exception ex) { Debug.LogWarning("[WE] plan de " + map + " : " + ex.Message); }
    }

    static void Parse(string text)
    {
        var inv = CultureInfo.InvariantCulture;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash).Trim();
            if (line.Length == 0) continue;
            string[] f = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 2 && f[1] == "-") { edits[f[0]] = new Edit { Remove = true }; continue; }
            float x, y, z, yaw;
            if (f.Length >= 5
                && float.TryParse(f[1], NumberStyles.Float, inv, out x)
                && float.TryParse(f[2], NumberStyles.Float, inv, out y)
                && float.TryParse(f[3], NumberStyles.Float, inv, out z)
                && float.TryParse(f[4], NumberStyles.Float, inv, out yaw))
                edits[f[0]] = new Edit { Pos = new Vector3(x, y, z), Yaw = yaw };
        }
    }
}
