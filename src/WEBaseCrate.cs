using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

// Each side's supply crate in its main base, plus the crates dropped on call
// (WETabletCmd): standing at one of your side's crates you take ammunition and
// first aid (use) or change your loadout (WELoadout).
public static class WEBaseCrate
{
    // Per side: whether its base crate stands in this battle, and where.
    public static readonly bool[] Placed = new bool[2];
    public static readonly Vector3[] At = new Vector3[2];

    // Crates dropped on call, as objects: a crate destroyed with its scene no longer serves.
    static readonly List<KeyValuePair<int, Transform>> drops = new List<KeyValuePair<int, Transform>>();

    // What a man carries when fully supplied (the same as a fresh soldier).
    const int Bandages = 5, Tourniquets = 2, Injectors = 3;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Registered before the map builder, so a new scene starts without crates and the map
        // may place its own before the bases get theirs.
        SceneManager.sceneLoaded += (s, m) => { Placed[0] = Placed[1] = false; };
    }

    // A side without a crate yet gets one by its hamlet, where its men deploy, else beside its base marker.
    static void Ensure()
    {
        WEBattle d = WEBattle.Instance;
        if (!d || d.Teams == null || d.Teams.Length < 2) return;
        for (int t = 0; t < 2; t++)
        {
            if (Placed[t] || !d.Teams[t].Base) continue;
            Vector3 b = d.Teams[t].Base.position;
            Vector3 toward = -b; toward.y = 0f;
            Vector3 at = WETrenchField.HamletKnown[t] && !WETrenchField.CityActive ? WETrenchField.HamletCrate[t] : b + (toward.sqrMagnitude > 1f ? toward.normalized : Vector3.forward) * 4f;
            if (WETrenchField.Active) at.y = WETrenchField.HeightAt(at);
            At[t] = at;
            Placed[t] = true;
            Make("WE supply crate " + t, at);
        }
    }

    // A crate's box, standing on the ground at `at`.
    public static Transform Make(string name, Vector3 at)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = name;
        g.transform.localScale = new Vector3(1.0f, 0.6f, 0.6f);
        g.transform.position = at + Vector3.up * 0.3f;
        g.GetComponent<Renderer>().material.color = new Color(0.33f, 0.36f, 0.22f);
        return g.transform;
    }

    // A dropped crate starts serving its side.
    public static void Dropped(int team, Transform crate)
    {
        drops.RemoveAll(kv => !kv.Value);
        drops.Add(new KeyValuePair<int, Transform>(team, crate));
    }

    public static bool Near(int team, Vector3 at, float radius)
    {
        if (team != 0 && team != 1) return false;
        Ensure();
        if (Placed[team] && Flat(At[team] - at) < radius) return true;
        foreach (var kv in drops)
            if (kv.Key == team && kv.Value && Flat(kv.Value.position - at) < radius) return true;
        return false;
    }

    static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

    // Fills the man up and says what he took ("" when he was short of nothing).
    public static string Resupply(WEBrain b) => Count(b, true);

    // What the man is short of, without taking it.
    public static string Short(WEBrain b) => Count(b, false);

    static string Count(WEBrain b, bool take)
    {
        if (!b) return "";
        var parts = new List<string>();
        // Rounds are counted in magazines, rounding up: 31 rounds short of 30-round magazines is 2.
        int full = b.SpareFull, have = b.SpareRounds < 0 ? full : b.SpareRounds;
        if (have < full)
        {
            int mag = Mathf.Max(1, full / WEBrain.SpareMagazines);
            Add(parts, (full - have + mag - 1) / mag, "magazine");
            if (take) b.SpareRounds = full;
        }
        int grenades = Mathf.Max(0, b.GrenadesIssued - b.Grenades);
        if (grenades > 0) { Add(parts, grenades, "grenade"); if (take) b.Grenades = b.GrenadesIssued; }
        int smokes = Mathf.Max(0, b.SmokesIssued - b.Smokes);
        if (smokes > 0) { Add(parts, smokes, "smoke"); if (take) b.Smokes = b.SmokesIssued; }
        int bandages = Mathf.Max(0, Bandages - b.Bandages);
        if (bandages > 0) { Add(parts, bandages, "bandage"); if (take) b.Bandages = Bandages; }
        int tourniquets = Mathf.Max(0, Tourniquets - b.Tourniquets);
        if (tourniquets > 0) { Add(parts, tourniquets, "tourniquet"); if (take) b.Tourniquets = Tourniquets; }
        int injectors = Mathf.Max(0, Injectors - b.Injectors);
        if (injectors > 0) { Add(parts, injectors, "injector"); if (take) b.Injectors = Injectors; }
        return string.Join(", ", parts);
    }

    static void Add(List<string> parts, int n, string what) { parts.Add(n + " " + what + (n == 1 ? "" : "s")); }
}
