/*
 * Holds the two teams' names, colours and tape colours, each side's squad list, and the jacket,
 * helmet and vest swatches, all indexed by team 0 or 1 and by list position. Apply records a
 * soldier's choices and then walks his mesh renderers. It swaps matching materials for tinted
 * clones, and a shared cache keeps one clone per source material, prefix and colour. SetupTeams
 * sets each side's bot count from whether bots are on and whether this peer is a client.
 */
using System.Collections.Generic; using UnityEngine; using DordaLin;
// Who fights for whom, with what: team names and colours, the rifle squads of
// each side (Ukraine: Azov / International Legion / Regular Army, Russia:
// 31st VDV / Regular Army) with their armband colours, and gear swatches.
public static class WEFactions {
    /// <summary>
    /// Indexed by team number; the end screen reads this with its clamped winner and upper-cases
    /// it.
    /// </summary>
    public static readonly string[] TeamNames = { "UKRAINE", "RUSSIA" };
    public static readonly Color[] TeamColors = {
        new Color(0.25f, 0.55f, 1f), new Color(0.95f, 0.3f, 0.25f) };
    public static readonly string[] TeamTape = { "Yellow", "Red" };

    public struct SquadDef {
        public string Name, Tape; public Color Color;
        public SquadDef(string name, string tape, Color c) { Name = name; Tape = tape; Color = c; }
    }
    // index 0 = Ukraine's squads, 1 = Russia's
    public static readonly SquadDef[][] Squads = {
        new[] { new SquadDef("Azov", "Green", new Color(0.20f, 0.68f, 0.25f)),
                new SquadDef("International Legion", "Blue", new Color(0.15f, 0.40f, 0.95f)),
                new SquadDef("Regular Army", "Yellow", new Color(0.95f, 0.80f, 0.12f)) },
        new[] { new SquadDef("31st VDV", "White", new Color(0.90f, 0.90f, 0.87f)),
                new SquadDef("Regular Army", "Red", new Color(0.85f, 0.12f, 0.10f)) },
    };

    // ---- loadouts: several swatches each
    public struct Look { public string Name; public Color Color; public Look(string n, Color c) { Name = n; Color = c; } }
    /// <summary>
    /// Entry 0 of each swatch list has zero alpha, which the tint branches in Apply treat as
    /// keeping the model's own material.
    /// </summary>
    public static readonly Look[] Jackets = {
        new Look("Standard issue", Color.clear),
        new Look("Pixel green (MM-14)", new Color(0.36f, 0.39f, 0.27f)),
        new Look("Multicam", new Color(0.55f, 0.49f, 0.36f)),
        new Look("Olive drab", new Color(0.32f, 0.34f, 0.21f)),
        new Look("Coyote", new Color(0.60f, 0.50f, 0.34f)),
        new Look("Digital flora (EMR)", new Color(0.29f, 0.33f, 0.24f)),
        new Look("Urban grey", new Color(0.38f, 0.39f, 0.40f)),
        new Look("Black", new Color(0.09f, 0.09f, 0.10f)) };
    public static readonly Look[] Helmets = {
        new Look("Standard issue", Color.clear),
        new Look("Olive", new Color(0.30f, 0.33f, 0.21f)),
        new Look("Coyote tan", new Color(0.62f, 0.52f, 0.36f)),
        new Look("Green cover", new Color(0.26f, 0.32f, 0.20f)),
        new Look("Black", new Color(0.08f, 0.08f, 0.09f)) };
    public static readonly Look[] Vests = {
        new Look("Standard issue", Color.clear),
        new Look("Olive", new Color(0.31f, 0.33f, 0.20f)),
        new Look("Coyote", new Color(0.58f, 0.48f, 0.33f)),
        new Look("Multicam", new Color(0.52f, 0.47f, 0.35f)),
        new Look("Black", new Color(0.08f, 0.08f, 0.09f)) };
    /// <summary>
    /// Static and never emptied here, so each distinct source, prefix and colour combination keeps
    /// its material for the life of the program.
    /// </summary>
    static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
    // tinted clone of a model material, cached per source / prefix / colour
    static Material Tinted(Material src, string prefix, Color c) {
        // Only RGB goes into the key, so two colours that differ only in alpha share one cached
        // material.
        string key = src.GetInstanceID() + "|" + prefix + "|" + ColorUtility.ToHtmlStringRGB(c);
        // A cached entry whose material has been destroyed fails the Unity null check and is
        // rebuilt.
        if (cache.TryGetValue(key, out Material m) && m) return m;
        m = new Material(src) { name = prefix + " WE " + ColorUtility.ToHtmlStringRGB(c) };
        m.color = c; cache[key] = m; return m;
    }
    public static SquadDef Squad(int team, int squad) {
        // Both indexes are clamped, so bad input picks an edge entry: Squad(1, 5) gives the last
        // of team 1's two squads, and Squad(-3, 0) gives team 0's first.
        SquadDef[] list = Squads[Mathf.Clamp(team, 0, 1)];
        return list[Mathf.Clamp(squad, 0, list.Length - 1)];
    }

    // give a soldier his squad armband
    public static void Apply(WEBrain b, int team, int squad, int jacket, int helmet, int vest) {
        if (!b) return;
        WESkin.Remember(b, team, squad, jacket, helmet, vest);
        WEMove.Apply(b);
        Color band = Squad(team, squad).Color;
        // loadout tints are off: uniform, helmet and plate carrier keep the
        // model's own materials
        Color a = Color.clear;
        // With a, h and v all clear, their alpha is 0, so only the armband branch below changes a
        // material.
        Color h = Color.clear;
        Color v = Color.clear;
        // Inactive children are included, so parts that are hidden at the moment get tinted too.
        foreach (MeshRenderer r in b.GetComponentsInChildren<MeshRenderer>(true)) {
            Material m = r.sharedMaterial; if (!m) continue;
            string nm = m.name;
            // Medic armbands keep their own material; every other material whose name starts with
            // Armband gets the squad colour.
            if (nm.StartsWith("Armband") && !nm.StartsWith("Armband Medic"))
                r.sharedMaterial = Tinted(m, "Armband", band);
            else if (a.a > 0 && (nm.StartsWith("Clothing uniform") || nm.StartsWith("Clothing pocket")
                                 || nm.StartsWith("Clothing cuff")))
                r.sharedMaterial = Tinted(m,
                    nm.StartsWith("Clothing uniform") ? "Clothing uniform"
                    : nm.StartsWith("Clothing pocket") ? "Clothing pocket" : "Clothing cuff",
                    nm.StartsWith("Clothing uniform") ? a : a * 0.88f);
            else if (h.a > 0 && nm.StartsWith("Helmet"))
                r.sharedMaterial = Tinted(m, "Helmet", h);
            else if (v.a > 0 && nm.StartsWith("Plate carrier"))
                r.sharedMaterial = Tinted(m, "Plate carrier", v);
        }
    }

    public static void SetupTeams(bool bots) {
        // Each of the two teams gets 6 bots only when bots are on and this peer is not a client,
        // otherwise 0.
        for (int t = 0; t < 2; t++)
            WEMatch.Bots[t] = bots && !WENet.IsClient ? 6 : 0; // host pours reinforcements in
    }
}
