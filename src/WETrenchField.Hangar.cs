using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using DordaLin;

/// <summary>
/// Hostomel's great hangar and its entries in the editable plan, and the capture points of
/// every map.
/// </summary>
public static partial class WETrenchField
{
    /// <summary>
    /// The great hangar on its pad, its open front to the apron: a back and two side walls, the
    /// pillars and the lintel of the door, and an arched roof in segments, all solid.
    /// </summary>
    static void Hangar(Transform t, int layer)
    {
        Vector2 apc = Vector2.zero;
        foreach (var p in Apron) apc += p;
        apc /= Apron.Length;
        Vector2 face = (apc - HangarAt).normalized;
        var go = new GameObject("WE hangar") { layer = layer };
        go.transform.SetParent(t, false);
        go.transform.SetPositionAndRotation(World(HangarAt.x, HangarAt.y, y0), Facing(face));
        Material shell = Headless ? null : Mat(new Color(0.55f, 0.56f, 0.55f));
        if (shell) shell.SetFloat("_Glossiness", 0.25f);
        const float W = 56f, L = 44f, Wh = 9f, Rise = 12f;
        void Slab(Vector3 at, Vector3 size, float roll)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = "WE hangar part";
            o.layer = layer;
            o.transform.SetParent(go.transform, false);
            o.transform.localPosition = at;
            o.transform.localRotation = Quaternion.Euler(0f, 0f, roll);
            o.transform.localScale = size;
            var mr = o.GetComponent<MeshRenderer>();
            if (Headless) mr.enabled = false; else mr.sharedMaterial = shell;
            o.isStatic = true;
        }
        Slab(new Vector3(0f, Wh * 0.5f, -L * 0.5f), new Vector3(W, Wh, 0.5f), 0f);
        Slab(new Vector3(-W * 0.5f, Wh * 0.5f, 0f), new Vector3(0.5f, Wh, L), 0f);
        Slab(new Vector3(W * 0.5f, Wh * 0.5f, 0f), new Vector3(0.5f, Wh, L), 0f);
        Slab(new Vector3(-W * 0.5f + 2f, Wh * 0.5f, L * 0.5f), new Vector3(4f, Wh, 1f), 0f);
        Slab(new Vector3(W * 0.5f - 2f, Wh * 0.5f, L * 0.5f), new Vector3(4f, Wh, 1f), 0f);
        Slab(new Vector3(0f, Wh - 0.8f, L * 0.5f), new Vector3(W, 1.6f, 1f), 0f);
        // The arch: 14 flat segments from wall top to wall top, rising Rise in the middle.
        const int N = 14;
        for (int k = 0; k < N; k++)
        {
            float a0 = Mathf.PI * k / N, a1 = Mathf.PI * (k + 1) / N;
            Vector2 p0 = new Vector2(Mathf.Cos(a0) * W * 0.5f, Wh + Mathf.Sin(a0) * Rise);
            Vector2 p1 = new Vector2(Mathf.Cos(a1) * W * 0.5f, Wh + Mathf.Sin(a1) * Rise);
            Vector2 mid = (p0 + p1) * 0.5f, d = p1 - p0;
            Slab(new Vector3(mid.x, mid.y, 0f), new Vector3(d.magnitude + 0.3f, 0.4f, L + 1f), Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }
        // Gable ends under the arch at the back.
        for (int k = 1; k < N; k++)
        {
            float x = Mathf.Cos(Mathf.PI * k / N) * W * 0.5f, top = Mathf.Sin(Mathf.PI * k / N) * Rise;
            Slab(new Vector3(x, Wh + top * 0.5f, -L * 0.5f), new Vector3(W / N + 0.3f, top, 0.5f), 0f);
        }
    }

    /// <summary>Hostomel's own entries of the editable plan: the hangar, the control tower and
    /// the fuel tanks (the town blocks registered themselves when placed).</summary>
    static void HostoRegister()
    {
        GameObject hangar = GameObject.Find("WE hangar");
        if (hangar) WEMapLayout.Add(hangar, "HANGAR", hangar.name);
        int n = 0;
        foreach (var kv in airportProps)
            if (kv.Key) { WEMapLayout.Add(kv.Key, kv.Value, kv.Key.name); n++; }
        Debug.Log("[WE] Hostomel : hangar et " + n + " installations dans le plan éditable");
    }

    /// <summary>
    /// The capture points A to E of the map, for the capture mode that fights over them: the
    /// airport spots, the city's or the quarter's squares, five stops along Andriivka's road, or,
    /// on the trench maps, five spots between the two front lines (the dugouts are dug round
    /// them). Points a scene brought with it are kept.
    /// </summary>
    static void PlacePoints(Transform root, float F0, float F1)
    {
        if (WEMatch.Mode != WEGameMode.Capture) return;
        foreach (var p in WEBasePoint.All) if (p && !p.HomeBase) return;
        Dictionary<string, Vector2> spots;
        if (hosto) spots = HostoSpots();
        else if (city) spots = CitySpots();
        else if (urban) spots = UrbanSpots();
        else if (strip)
        {
            spots = new Dictionary<string, Vector2>();
            float len = LengthOf(StripRoads[0]);
            string[] names = { "A", "B", "C", "D", "E" };
            for (int k = 0; k < names.Length; k++)
            {
                Vector2 d;
                Vector2 at = Along(StripRoads[0], len * (0.1f + 0.2f * k), out d);
                // Beside the road, not on it.
                spots[names[k]] = at + North(d) * (StripRoadW[0] * 0.5f + 8f) * ((k & 1) == 0 ? 1f : -1f);
            }
        }
        else
        {
            spots = new Dictionary<string, Vector2>();
            spots["A"] = new Vector2(Mathf.Lerp(F0, F1, 0.22f), -34f);
            spots["B"] = new Vector2(0.5f * D, 0f);
            spots["C"] = new Vector2(Mathf.Lerp(F0, F1, 0.78f), 32f);
            spots["D"] = new Vector2(Mathf.Lerp(F0, F1, 0.45f), -135f);
            spots["E"] = new Vector2(Mathf.Lerp(F0, F1, 0.55f), 135f);
        }
        var parent = new GameObject("WE points").transform;
        parent.SetParent(root, false);
        foreach (var kv in spots)
        {
            Vector3 at = World(kv.Value.x, kv.Value.y, 0f);
            at.y = HeightAt(at);
            WEBasePoint.Build(parent, kv.Key, at, -1, false);
        }
        Debug.Log("[WE] champ de tranchées : " + spots.Count + " points à prendre");
    }
}
