using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dug-in mode: a trench network given as raw segments is joined into lines, dug straight into
/// the ground (no kit pieces), with ramps at its open ends and a pit at each dead end; the lines
/// are kept for the walls, the revetting and the mounds laid along them.
/// </summary>
public static partial class WETrenchField
{
    static void DugReset()
    {
        dugLines.Clear();
        dugEnds.Clear();
        dugShelters.Clear();
        dugShelterDir.Clear();
        dugMask = null;
        dugKeep = null;
        dugMounds = revPanels = revSheets = revBoards = 0;
    }

    /// <summary>
    /// Digs one network. Segments are split where they meet or cross, then chained through the
    /// nodes where exactly two meet, so each line runs on round its corners. An end listed in
    /// ends becomes a dead end with a pit (a sap head, a dugout); any other free end climbs back
    /// to the ground by a ramp. seed drives the mounds laid along the new lines, tag the log.
    /// </summary>
    static void DugGraph(List<Vector4> net, HashSet<Vector2> ends, int seed, string tag)
    {
        if (H == null || net == null || net.Count == 0) return;
        // The ground before any digging: floors are measured from it, and InTrench tells dug
        // ground by it.
        if (kitH == null) kitH = (float[,])H.Clone();
        if (dugKeep == null) dugKeep = new bool[nu + 1, nv + 1];

        // 1) segments of at least 1 m
        var raw = new List<KeyValuePair<Vector2, Vector2>>();
        foreach (Vector4 s in net)
        {
            Vector2 a = new Vector2(s.x, s.y), b = new Vector2(s.z, s.w);
            if ((a - b).sqrMagnitude >= 1f) raw.Add(new KeyValuePair<Vector2, Vector2>(a, b));
        }
        // 2) nodes, merged within 0.5 m: the ends, a free end lying on another segment, crossings
        var nodes = new List<Vector2>();
        System.Func<Vector2, int> node = p =>
        {
            for (int i = 0; i < nodes.Count; i++) if ((nodes[i] - p).sqrMagnitude < 0.25f) return i;
            nodes.Add(p);
            return nodes.Count - 1;
        };
        foreach (var s in raw) { node(s.Key); node(s.Value); }
        for (int i = 0; i < raw.Count; i++)
            for (int j = i + 1; j < raw.Count; j++)
            {
                Vector2 q;
                if (Meet(raw[i].Key, raw[i].Value, raw[j].Key, raw[j].Value, out q)) node(q);
            }
        // 3) edges between consecutive nodes of each segment
        var edges = new List<KeyValuePair<int, int>>();
        var links = new List<List<int>>();
        for (int i = 0; i < nodes.Count; i++) links.Add(new List<int>());
        foreach (var s in raw)
        {
            Vector2 a = s.Key, ab = s.Value - s.Key;
            float l2 = ab.sqrMagnitude;
            var on = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < nodes.Count; i++)
            {
                float t = Vector2.Dot(nodes[i] - a, ab) / l2;
                if (t < -0.01f || t > 1.01f) continue;
                if ((a + ab * Mathf.Clamp01(t) - nodes[i]).sqrMagnitude < 0.1f) on.Add(new KeyValuePair<float, int>(t, i));
            }
            on.Sort((x, y) => x.Key.CompareTo(y.Key));
            for (int k = 1; k < on.Count; k++)
            {
                int p = on[k - 1].Value, q = on[k].Value;
                if (p == q || (nodes[p] - nodes[q]).sqrMagnitude < 0.25f) continue;
                // The same stretch given twice is dug once.
                bool dup = false;
                foreach (int e in links[p]) if (edges[e].Key == q || edges[e].Value == q) { dup = true; break; }
                if (dup) continue;
                links[p].Add(edges.Count); links[q].Add(edges.Count);
                edges.Add(new KeyValuePair<int, int>(p, q));
            }
        }
        // 4) lines: walked from every node that is not a plain bend, then the loops left over
        int line0 = dugLines.Count;
        var used = new bool[edges.Count];
        var lineEnds = new List<KeyValuePair<int, int>>();
        System.Action<int, int> walk = (start, e0) =>
        {
            var line = new List<Vector2> { nodes[start] };
            int cur = start, e = e0;
            while (true)
            {
                used[e] = true;
                int next = edges[e].Key == cur ? edges[e].Value : edges[e].Key;
                line.Add(nodes[next]);
                cur = next;
                if (links[cur].Count != 2 || cur == start) break;
                int f = links[cur][0] == e ? links[cur][1] : links[cur][0];
                if (used[f]) break;
                e = f;
            }
            dugLines.Add(line);
            lineEnds.Add(new KeyValuePair<int, int>(start, cur));
        };
        for (int i = 0; i < nodes.Count; i++)
            if (links[i].Count != 2)
                foreach (int e in links[i]) if (!used[e]) walk(i, e);
        for (int e = 0; e < edges.Count; e++)
            if (!used[e]) walk(edges[e].Key, e);

        // 5) free ends: dead ends (pits) or ramps
        var isEnd = new bool[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            if (links[i].Count != 1) continue;
            dugEnds.Add(nodes[i]);
            if (ends == null) continue;
            foreach (Vector2 q in ends)
                if ((q - nodes[i]).sqrMagnitude < 0.25f)
                {
                    isEnd[i] = true;
                    // The pit opens on, and runs on past, the last stretch of the trench.
                    int e = links[i][0];
                    int other = edges[e].Key == i ? edges[e].Value : edges[e].Key;
                    dugShelters.Add(nodes[i]);
                    dugShelterDir.Add((nodes[i] - nodes[other]).normalized);
                    break;
                }
        }

        // 6) dig the lines
        float dug = 0f;
        for (int l = line0; l < dugLines.Count; l++)
        {
            List<Vector2> line = dugLines[l];
            int a = lineEnds[l - line0].Key, b = lineEnds[l - line0].Value;
            bool rampA = a != b && links[a].Count == 1 && !isEnd[a];
            bool rampB = a != b && links[b].Count == 1 && !isEnd[b];
            float total = 0f;
            for (int i = 1; i < line.Count; i++)
            {
                total += Vector2.Distance(line[i - 1], line[i]);
                trenchSegs.Add(new Vector4(line[i - 1].x, line[i - 1].y, line[i].x, line[i].y));
            }
            dug += total;
            int n = Mathf.Max(1, Mathf.CeilToInt(total / (Cell * 0.4f)));
            for (int k = 0; k <= n; k++)
            {
                float s = total * k / n;
                Vector2 p, d;
                Along(line, s, out p, out d);
                float ramp = 1f;
                if (rampA) ramp = Mathf.Min(ramp, s / RampLen);
                if (rampB) ramp = Mathf.Min(ramp, (total - s) / RampLen);
                float g = Gpre(p);
                DugStamp(p, g - Deep * Mathf.Clamp01(ramp), g, HalfBottom);
            }
        }
        // 7) the pits: 2.4 m round, 30 cm below the trench floor, a metre past its end
        int pits = 0;
        for (int k = 0; k < dugShelters.Count; k++)
        {
            Vector2 c = dugShelters[k] + dugShelterDir[k];
            float g = Gpre(c);
            for (float s = -1f; s <= 1f; s += Cell * 0.5f)
                DugStamp(c + dugShelterDir[k] * s, g - Deep - 0.3f, g, 1.2f);
            pits++;
        }
        dugShelters.Clear();
        dugShelterDir.Clear();
        // Mounds of the kit along the new lines, when the kit is there.
        DugMounds(line0, seed, kitInst);
        Debug.Log("[WE] tranchées creusées " + tag + " : " + (dugLines.Count - line0) + " boyaux, "
                  + Mathf.RoundToInt(dug) + " m, " + pits + " fosses");
    }

    /// <summary>Where two segments meet within 0.3 m: a crossing, or the end of one on the other.
    /// Shared ends are nodes already.</summary>
    static bool Meet(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 q)
    {
        q = Vector2.zero;
        Vector2 r = b - a, s = d - c;
        float den = r.x * s.y - r.y * s.x;
        if (Mathf.Abs(den) > 1e-6f)
        {
            float t = ((c.x - a.x) * s.y - (c.y - a.y) * s.x) / den;
            float w = ((c.x - a.x) * r.y - (c.y - a.y) * r.x) / den;
            float ta = 0.3f / r.magnitude, tc = 0.3f / s.magnitude;
            if (t >= -ta && t <= 1f + ta && w >= -tc && w <= 1f + tc)
            {
                q = a + r * Mathf.Clamp01(t);
                return true;
            }
            return false;
        }
        // Parallel segments meet only end to end, which the end nodes cover.
        return false;
    }

    /// <summary>Digs one stamp of a dug trench: the floor out to half, the wall up to the ground
    /// over Wall; the nodes inside are kept from the kit's rim.</summary>
    static void DugStamp(Vector2 p, float floor, float ground, float half)
    {
        float radius = half + Wall;
        int i0 = Mathf.Max(0, Mathf.FloorToInt((p.x - radius - uMin) / Cell)), i1 = Mathf.Min(nu, Mathf.CeilToInt((p.x + radius - uMin) / Cell));
        int j0 = Mathf.Max(0, Mathf.FloorToInt((p.y - radius - vMin) / Cell)), j1 = Mathf.Min(nv, Mathf.CeilToInt((p.y + radius - vMin) / Cell));
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            {
                float d = Vector2.Distance(new Vector2(uMin + i * Cell, vMin + j * Cell), p);
                if (d > radius) continue;
                float h = d <= half ? floor : Mathf.Lerp(floor, ground + 0.02f, Mathf.SmoothStep(0f, 1f, (d - half) / Wall));
                if (h < H[i, j]) H[i, j] = h;
                dugKeep[i, j] = true;
            }
    }

    /// <summary>The nodes on a dug trench's floor, for the distance to the trenches.</summary>
    static void DugMaskBuild()
    {
        dugMask = null;
        if (dugLines.Count == 0 || H == null) return;
        var m = new bool[nu + 1, nv + 1];
        foreach (List<Vector2> line in dugLines)
            for (int s = 1; s < line.Count; s++)
            {
                Vector2 a = line[s - 1], ab = line[s] - a;
                float l2 = Mathf.Max(0.0001f, ab.sqrMagnitude);
                int i0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, line[s].x) - HalfBottom - uMin) / Cell));
                int i1 = Mathf.Min(nu, Mathf.CeilToInt((Mathf.Max(a.x, line[s].x) + HalfBottom - uMin) / Cell));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, line[s].y) - HalfBottom - vMin) / Cell));
                int j1 = Mathf.Min(nv, Mathf.CeilToInt((Mathf.Max(a.y, line[s].y) + HalfBottom - vMin) / Cell));
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        if (m[i, j]) continue;
                        Vector2 p = new Vector2(uMin + i * Cell, vMin + j * Cell);
                        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
                        if ((a + ab * t - p).sqrMagnitude <= HalfBottom * HalfBottom) m[i, j] = true;
                    }
            }
        dugMask = m;
    }

    static bool DugCell(int i, int j)
    {
        return dugMask != null && dugMask[i, j];
    }

    /// <summary>
    /// The two scanned trench-wall templates, measured once: their long axis, the top of the
    /// wall, and on which side of the thin axis the scanned face lies (the side its normals
    /// point to). False when the private pack is missing.
    /// </summary>
    static bool Ww1Ready()
    {
        if (ww1Tpl == null)
        {
            ww1Tpl = new GameObject[2];
            ww1Top = new float[2];
            ww1Side = new float[2];
            ww1Face = new float[2];
            for (int w = 0; w < 2; w++)
            {
                GameObject tpl = PrivTemplate("ww1_trench_wall_0" + (w + 1));
                if (!tpl) continue;
                Mesh mesh = tpl.GetComponent<MeshFilter>().sharedMesh;
                Bounds b = mesh.bounds;
                // Both templates share the long axis of the first one.
                if (w == 0 || !ww1Tpl[0]) ww1Long = b.size.x >= b.size.z ? 0 : 2;
                int thin = ww1Long == 0 ? 2 : 0;
                float lean = 0f;
                foreach (Vector3 n in mesh.normals) lean += n[thin];
                ww1Side[w] = lean >= 0f ? 1f : -1f;
                ww1Face[w] = lean >= 0f ? b.max[thin] : b.min[thin];
                ww1Top[w] = b.max.y;
                ww1Tpl[w] = tpl;
            }
        }
        return ww1Tpl[0] && ww1Tpl[1];
    }
}
