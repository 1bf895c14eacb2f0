/*
 * Turns the loaded battlefield into a city map. CityBases moves the two team bases, and the
 * vehicles parked near them, to fixed points at x = -505 and x = +505. CityTerrain shapes the
 * height grid H, and CityOpenCore and OuterLand hide scene geometry around the old core ring and
 * outside the field. CitySkirt and OuterLand add flat meshes that carry the ground out to the
 * horizon. PlanCity fills the shared roads and roadW lists first, because OnRoad reads them while
 * it places buildings. Buildings and houses both append footprints to housePads, so each house is
 * kept clear of every pad placed before it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using DordaLin;

public static partial class WETrenchField
{
    /// <summary>
    /// Each vehicle within 45 m horizontally of its nearer old base is carried to the new base. Its
    /// offset is rotated so that it keeps the same bearing relative to the direction toward the map
    /// origin.
    /// </summary>
    static void CityBases(WEBattle d)
    {
        // Old base positions are captured before anything moves; a team without a base counts as
        // being at the origin.
        var was = new Vector3[2];
        for (int t = 0; t < 2; t++)
            was[t] = d.Teams[t].Base ? d.Teams[t].Base.position : Vector3.zero;
        int moved = 0;
        var objects = new List<Transform>();
        foreach (var v in UnityEngine.Object.FindObjectsByType<WEVehicle>(FindObjectsSortMode.None))
            if (v) objects.Add(v.transform);
        foreach (var t in objects)
        {
            // Each vehicle belongs to the nearer old base, and a tie goes to team 0.
            int old = Vector3.Distance(t.position, was[0]) <= Vector3.Distance(t.position, was[1]) ? 0 : 1;
            var o = was[old];
            var to = new Vector3(old == 0 ? -505 : 505, 0, 0);
            var rel = t.position - o; rel.y = 0;
            // A vehicle is skipped if it is more than 45 m from its base horizontally, or if that
            // base already lies within 1 m of its target.
            if (rel.magnitude > 45 || Vector3.Distance(o, to) < 1) continue;
            // The rotation turns "old base toward origin" into "new base toward origin". A base
            // within 1 m of the origin uses forward instead, so a zero vector is never normalized.
            // Example: an old base at (0,0,-300) gives fromV = +z and, for team 0, toV = +x, which
            // is a 90° turn about y.
            var fromV = -o; fromV.y = 0; var toV = -to; toV.y = 0;
            var rot = Quaternion.FromToRotation(fromV.sqrMagnitude < 1 ? Vector3.forward : fromV.normalized,
                toV.normalized);
            var np = to + rot * rel;
            // The vehicle keeps its height above the old base, measured from the target's y of 0.
            np.y = t.position.y - o.y + to.y;
            // Position and orientation turn together, so each vehicle's heading stays the same
            // relative to its base.
            t.SetPositionAndRotation(np, rot * t.rotation);
            moved++;
        }
        Debug.Log("[WE] Bakhmout : " + moved + " objets des bases déplacés");
        // Only after the vehicles have moved are each team's home base points and its base
        // transform snapped to the target. The loop iterates over a copy of WEBasePoint.All.
        for (int t = 0; t < 2; t++)
        {
            var to = new Vector3(t == 0 ? -505 : 505, 0, 0);
            foreach (var b in new List<WEBasePoint>(WEBasePoint.All))
                if (b && b.HomeBase && b.HomeTeam == t) b.transform.position = to;
            if (d.Teams[t].Base) d.Teams[t].Base.position = to;
        }
        Debug.Log("[WE] Bakhmout : bases à l'ouest (Ukraine) et à l'est (Russie)");
    }

    /// <summary>Relief de la ville : nul au centre, il monte doucement au-delà
    /// des bords de la cité.</summary>
    static float CityRelief(float u, float v)
    {
        // Both terms are 0 inside the limits and ease to 1, and the larger one wins. Rail: du runs
        // from RailV to RailV + 30. Road: |v| runs from 335 to 355, so at |v| = 345 the ratio is
        // 0.5 and SmoothStep gives 0.5.
        float du = Mathf.Abs(u - Mid), dv = Mathf.Abs(v);
        float rail = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((du - RailV) / 30f));
        float road = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dv - 335f) / 20f));
        return Mathf.Max(rail, road);
    }

    /// <summary>
    /// Les tranchées avancées, en zigzag, de part et d'autre de la ville, à la
    /// profondeur complète (Deep).
    /// </summary>
    static void CityForwardTrenches(Props props)
    {
        // There is one trench at 185 from each end of the u range (0 and D), with opposite sign
        // arguments, both at depth Deep.
        Trench(Zigzag(185, -182, 182, 7, 2), true, true, props, +1, true, Deep);
        Trench(Zigzag(D - 185, -182, 182, 7, 2), true, true, props, -1, true, Deep);
    }

    /// <summary>
    /// Le lit de la rivière est creusé le long de son tracé, puis un léger
    /// remblai est levé de part et d'autre de la voie ferrée, abaissé près de l'axe.
    /// </summary>
    static void CityTerrain()
    {
        // The river line is sampled every 1.5 m of v, so the radius-10 carves overlap into a
        // continuous bed.
        for (float v = vMin; v <= vMax; v += 1.5f)
        {
            Carve(new Vector2(RiverU(v), v), 10, delegate(float dist)
            {
                // The bed is 1.5 below y0 within 5 m of the line and rises smoothly back to y0 at
                // 10 m. At dist = 7.5 the ratio is 0.5, which gives y0 - 0.75.
                return y0 - 1.5f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 5f) / 5f)));
            });
        }
        for (int iu = 0; iu <= nu; iu++)
            for (int iv = 0; iv <= nv; iv++)
            {
                float u = uMin + iu * Cell, v = vMin + iv * Cell;
                // Une pente douce de part et d'autre de la voie ferrée.
                float ch = Mathf.Abs(v - RailV);
                // Only grid points within 9 of RailV in v are touched.
                if (ch > 9) continue;
                // The bump is full height, 1.1, for ch ≤ 5 and falls linearly to 0 at ch = 9; ch =
                // 7 gives 0.55.
                float bump = 1.1f * Mathf.Clamp01((9 - ch) / 4f);
                // Near the u centre the bump vanishes within 6 and returns fully at 14; |u - Mid|
                // = 10 halves it.
                if (Mathf.Abs(u - Mid) < 14) bump *= Mathf.Clamp01((Mathf.Abs(u - Mid) - 6) / 8f);
                // Max means this step only raises the grid and never lowers the river bed or other
                // existing relief.
                H[iu, iv] = Mathf.Max(H[iu, iv], y0 + bump);
            }
    }

    /// <summary>
    /// L'horizon d'origine (ville, terres et fumées lointaines) est masqué, puis
    /// reconstruit autour du centre, au-delà de la carte.
    /// </summary>
    static void CityHorizon()
    {
        var sky = UnityEngine.Object.FindFirstObjectByType<WESky>();
        // Without a WESky, nothing in the horizon is changed.
        if (!sky) { Debug.Log("[WE] Bakhmout : pas d'horizon"); return; }
        int hid = 0;
        foreach (var nm in new[] { "Distant city", "Distant land", "Distant smoke" })
        {
            var hd = sky.transform.Find(nm);
            // Find returns the first child with the name, so each match is renamed after it is
            // hidden. Without the rename, the loop would find the same child forever.
            while (hd) { hd.name = nm + " (old)"; hd.gameObject.SetActive(false); hid++; hd = sky.transform.Find(nm); }
        }
        // The horizon centre moves onto the origin horizontally and keeps its height.
        sky.Centre = new Vector3(0, sky.Centre.y, 0);
        sky.CityDistance = 760f;
        sky.LandFrom = 680f;
        // Headless runs skip the mesh build; a build exception only logs a warning, so the log
        // line still runs.
        if (!Headless) try { sky.Build(); } catch (Exception e) { Debug.LogWarning("[WE] Bakhmout : horizon : " + e.Message); }
        Debug.Log("[WE] Bakhmout : horizon repoussé au-delà de la carte (" + hid + " éléments d'origine retirés)");
    }

    /// <summary>
    /// Ouvre le pourtour du quartier d'origine : clôtures, murs invisibles et
    /// poteaux de l'anneau autour du centre sont masqués ou privés de collision.
    /// </summary>
    static void CityOpenCore()
    {
        int fenced = 0, walls = 0;
        var fenceRoots = new HashSet<GameObject>();
        // Uses the square (max-axis) distance of the bounds centre, so the ring is a square band
        // 112–145 from the origin.
        Func<Bounds, bool> ringOld = delegate(Bounds b)
        {
            float r = Mathf.Max(Mathf.Abs(b.center.x), Mathf.Abs(b.center.z));
            return r > 112 && r < 145;
        };
        Func<Bounds, bool> fenceBar = delegate(Bounds b)
        {
            float mn = Mathf.Min(b.size.x, b.size.z), mx = Mathf.Max(b.size.x, b.size.z);
            // A fence panel is thin in one horizontal axis (< 1.6), at least 1.8 long and more
            // than three times its thickness, between 0.8 and 7 tall, and under 400 long. A 0.2 ×
            // 3 × 2 panel passes.
            return mn < 1.6f && mx >= 1.8f && mx > mn * 3f && b.size.y > 0.8f && b.size.y < 7f && mx < 400;
        };
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r || !r.enabled || r is ParticleSystemRenderer || Keep(r.transform)) continue;
            var b = r.bounds;
            if (ringOld(b) && fenceBar(b))
            {
                r.enabled = false; fenced++;
                // Colliders under a hidden panel are disabled as well. The object is recorded so
                // the collider pass below does not count it again.
                foreach (var c in r.GetComponentsInChildren<Collider>()) c.enabled = false;
                fenceRoots.Add(r.gameObject);
            }
        }
        foreach (var col in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            // Only static solid colliders are considered; triggers and anything attached to a
            // rigidbody stay.
            if (!col || !col.enabled || col.isTrigger || col.attachedRigidbody) continue;
            if (Keep(col.transform)) continue;
            if (fenceRoots.Contains(col.gameObject)) continue;
            var b = col.bounds;
            bool hasRend = false;
            // A collider with any enabled renderer in its hierarchy is visible geometry and is
            // left alone; only invisible walls go.
            foreach (var rr in col.GetComponentsInChildren<Renderer>()) if (rr.enabled) { hasRend = true; break; }
            if (hasRend) continue;
            float mn = Mathf.Min(b.size.x, b.size.z), mx = Mathf.Max(b.size.x, b.size.z);
            // An invisible wall must be at least 2.5 tall and at most 4 thick.
            if (b.size.y < 2.5f || mn > 4f) continue;
            // An invisible wall is removed if it lies in the ring, or if it is longer than 200 and
            // its centre is within 20 of the lines |x| = 126 or |z| = 126.
            if (ringOld(b) || (mx > 200f && (Mathf.Abs(Mathf.Abs(b.center.x) - 126) < 20
                                             || Mathf.Abs(Mathf.Abs(b.center.z) - 126) < 20)))
            {
                col.enabled = false; walls++;
            }
        }
        // Poteaux et petites collisions restants sur l'anneau d'origine
        // (de 119 à 133 m du centre).
        int walled = 0;
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r || !r.enabled || r is ParticleSystemRenderer || Keep(r.transform)) continue;
            var b = r.bounds;
            float ar = Mathf.Max(Mathf.Abs(b.center.x), Mathf.Abs(b.center.z));
            if (ar < 119 || ar > 133) continue;
            // Posts must have a footprint no wider than 0.8 and a height between 1.2 and 4.5.
            if (Mathf.Max(b.size.x, b.size.z) > 0.8f || b.size.y < 1.2f || b.size.y > 4.5f) continue;
            r.enabled = false; walled++;
        }
        foreach (var col in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!col || !col.enabled || col.isTrigger || col.attachedRigidbody || Keep(col.transform)) continue;
            var b = col.bounds;
            float ar = Mathf.Max(Mathf.Abs(b.center.x), Mathf.Abs(b.center.z));
            if (ar < 119 || ar > 133) continue;
            // Thin colliders (≤ 1.6 thick, 0.8–7 tall) in the same band are counted together with
            // the invisible walls.
            if (Mathf.Min(b.size.x, b.size.z) > 1.6f || b.size.y < 0.8f || b.size.y > 7f) continue;
            col.enabled = false; walls++;
        }
        // Un grand socle central que les rayons témoins ne touchent nulle part
        // perd sa collision.
        foreach (var col in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!col || !col.enabled || col.isTrigger || col.attachedRigidbody || Keep(col.transform)) continue;
            var b = col.bounds;
            // Only a slab 220–300 wide in both axes, 1–8 tall and centred within 20 of the origin
            // is a candidate.
            if (b.size.x < 220 || b.size.z < 220 || b.size.x > 300 || b.size.z > 300) continue;
            if (b.size.y < 1 || b.size.y > 8) continue;
            if (Mathf.Abs(b.center.x) > 20 || Mathf.Abs(b.center.z) > 20) continue;
            bool under = true;
            foreach (var p in new[] { new Vector3(0, 0, 0), new Vector3(40, 0, 40),
                                      new Vector3(-40, 0, -40), new Vector3(60, 0, -30) })
            {
                RaycastHit h;
                // Collider.Raycast tests only this collider. It casts 120 m down from 60 m above
                // each probe, and a single hit keeps the slab solid.
                if (col.Raycast(new Ray(p + Vector3.up * 60, Vector3.down), out h, 120)) { under = false; break; }
            }
            if (under) { col.enabled = false; walls++; }
        }
        Debug.Log("[WE] Bakhmout : pourtour du quartier d'origine ouvert (" + fenced + " panneaux/clôtures, "
                  + walled + " poteaux, " + walls + " collisions retirées)");
    }

    /// <summary>Prolongement plat de la carte vers l'horizon, autour de la ville.</summary>
    static void CitySkirt(Transform root, Material m, int layer)
    {
        // Headless runs build no mesh.
        if (Headless) return;
        float dist = 760;
        float yy = y0 - 0.04f;
        var c = World((uMin + uMax) * 0.5f, 0, 0);
        // These are the map bounds in world space, inset by 0.5 so the skirt overlaps the map
        // edge. Min and Max allow for World flipping an axis.
        float x0 = Mathf.Min(World(uMin, 0, 0).x, World(uMax, 0, 0).x) + 0.5f;
        float x1 = Mathf.Max(World(uMin, 0, 0).x, World(uMax, 0, 0).x) - 0.5f;
        float z0 = Mathf.Min(World(0, vMin, 0).z, World(0, vMax, 0).z) + 0.5f;
        float z1 = Mathf.Max(World(0, vMin, 0).z, World(0, vMax, 0).z) - 0.5f;
        var verts = new List<Vector3>(); var tris = new List<int>(); var uvs = new List<Vector2>();
        // UVs are world x and z divided by 8, so the texture repeats every 8 m and tiles
        // seamlessly across all four quads.
        Action<float, float, float, float> quad = delegate(float ax, float az, float bx, float bz)
        {
            int i0 = verts.Count;
            verts.Add(new Vector3(ax, yy, az));
            verts.Add(new Vector3(ax, yy, bz));
            verts.Add(new Vector3(bx, yy, bz));
            verts.Add(new Vector3(bx, yy, az));
            foreach (var p in new[] { verts[i0], verts[i0 + 1], verts[i0 + 2], verts[i0 + 3] })
                uvs.Add(new Vector2(p.x, p.z) / 8f);
            // When a is less than b on both axes, this order is clockwise seen from above, which
            // is the face Unity draws facing up.
            tris.Add(i0); tris.Add(i0 + 1); tris.Add(i0 + 2); tris.Add(i0); tris.Add(i0 + 2); tris.Add(i0 + 3);
        };
        // Two full-width strips cover below and above the map in z. Two side strips fill only
        // z0–z1, so the four quads surround the hole without overlapping.
        quad(c.x - dist, c.z - dist, c.x + dist, z0);
        quad(c.x - dist, z1, c.x + dist, c.z + dist);
        quad(c.x - dist, z0, x0, z1);
        quad(x1, z0, c.x + dist, z1);
        var go = MeshObject(root, "WE city skirt", verts, tris, m, layer);
        // UVs are set on the mesh that MeshObject just created from verts and tris.
        go.GetComponent<MeshFilter>().sharedMesh.SetUVs(0, uvs);
        go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>Prolongement plat des champs jusqu'à l'horizon ; le décor
    /// d'origine hors du champ est masqué.</summary>
    static void OuterLand(Transform root, Material m, int layer, List<GameObject> trees,
                          List<GameObject> houses, System.Random rng)
    {
        // Les Distant city / Distant land d'origine sont masqués.
        int antici = 0;
        var cm = UnityEngine.Object.FindFirstObjectByType<WESky>();
        if (cm)
            foreach (var nm in new[] { "Distant city", "Distant land" })
            {
                var t = cm.transform.Find(nm);
                // The same rename-then-find loop as in CityHorizon, so duplicate children are all
                // reached.
                while (t) { t.name = nm + " (old)"; t.gameObject.SetActive(false); antici++; t = cm.transform.Find(nm); }
            }
        // Tout décor de l'ancienne carte hors du champ, hors Keep() et hors
        // du ciel, est masqué.
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r || !r.enabled || r is ParticleSystemRenderer || Keep(r.transform)) continue;
            // The objects this code builds under root, the sky's children, anything centred inside
            // the field and objects named "Ground…" are all kept.
            if (r.transform.IsChildOf(root)) continue;
            if (cm && r.transform.IsChildOf(cm.transform)) continue;
            if (Inside(r.bounds.center, 0)) continue;
            if (r.gameObject.name.StartsWith("Ground")) continue;
            // Les très grandes surfaces (sols, reliefs) restent visibles.
            if (r.bounds.size.x > 400 || r.bounds.size.z > 400) continue;
            r.enabled = false; antici++;
        }
        // In headless runs, only the hiding is done and no mesh is built.
        if (Headless)
        {
            Debug.Log("[WE] Marnivka : " + antici + " éléments de l'ancienne carte cachés autour du champ");
            return;
        }
        // La dalle se prolonge loin au-delà des bords de la carte.
        const float ext = 1100f;
        // Quatre bandes autour de la carte, jusqu'à l'horizon.
        var verts = new List<Vector3>(); var tris = new List<int>();
        var uvss = new List<Vector2>();
        Action<float, float, float, float> quad = delegate(float u0, float v0, float u1, float v1)
        {
            int i0 = verts.Count;
            foreach (var c in new[] { new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v1),
                                      new Vector2(u1, v0) })
            {
                // Corners are given in city coordinates and mapped by World, 0.25 below y0.
                var p = World(c.x, c.y, y0 - 0.25f);
                verts.Add(p);
                uvss.Add(new Vector2(p.x, p.z) / 8f);
            }
            // Ordre des triangles selon l'orientation de la bande.
            if (Vector3.Cross(verts[i0 + 1] - verts[i0], verts[i0 + 2] - verts[i0]).y >= 0)
            {
                tris.Add(i0); tris.Add(i0 + 1); tris.Add(i0 + 2);
                tris.Add(i0); tris.Add(i0 + 2); tris.Add(i0 + 3);
            }
            else
            {
                tris.Add(i0); tris.Add(i0 + 2); tris.Add(i0 + 1);
                tris.Add(i0); tris.Add(i0 + 3); tris.Add(i0 + 2);
            }
        };
        float f = 0.5f;
        // Each strip reaches 0.5 (f) into the map and 1100 (ext) beyond it. The top and bottom
        // strips span the full width, and the side strips fill the space between them.
        quad(uMin - ext, vMin - ext, uMax + ext, vMin + f);
        quad(uMin - ext, vMax - f, uMax + ext, vMax + ext);
        quad(uMin - ext, vMin + f, uMin + f, vMax - f);
        quad(uMax - f, vMin + f, uMax + ext, vMax - f);
        var go = MeshObject(root, "WE country", verts, tris, m, layer);
        go.GetComponent<MeshFilter>().sharedMesh.SetUVs(0, uvss);
        go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
        Debug.Log("[WE] Marnivka : " + antici + " éléments de l'ancienne carte cachés, sol jusqu'à l'horizon (sans décor lointain)");
    }

    /// <summary>Ajoute un segment de rue (u0, v0)–(u1, v1) de largeur w.</summary>
    static void Road(float u0, float v0, float u1, float v1, float w)
    {
        // roads and roadW are parallel lists, and index i in one matches index i in the other.
        roads.Add(new Vector4(u0, v0, u1, v1));
        roadW.Add(w);
    }

    /// <summary>
    /// Projects the point onto each segment with t clamped to 0..1, then compares the distance with
    /// half the width plus margin. Example: on the width-14 main street, v = 8 with margin 1 gives
    /// 8 &lt; 8, which is false. A negative margin narrows the test, and Max(0.01) keeps a
    /// zero-length segment from dividing by zero.
    /// </summary>
    static bool OnRoad(float u, float v, float margin = 1f)
    {
        var p = new Vector2(u, v);
        for (int i = 0; i < roads.Count; i++)
        {
            var a = new Vector2(roads[i].x, roads[i].y);
            var d = new Vector2(roads[i].z, roads[i].w) - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(0.01f, d.sqrMagnitude));
            if (Vector2.Distance(p, a + d * t) < roadW[i] * 0.5f + margin) return true;
        }
        return false;
    }

    /// <summary>
    /// Points d'intérêt de la ville (A à E), en coordonnées de ville.
    /// </summary>
    static Dictionary<string, Vector2> CitySpots()
    {
        // A new dictionary is built on every call, so NearSpot allocates one per test.
        var spots = new Dictionary<string, Vector2>();
        spots.Add("A", new Vector2(Mid - 265, 60));
        spots.Add("B", new Vector2(Mid - 150, -150));
        spots.Add("C", new Vector2(Mid, 0));
        spots.Add("D", new Vector2(Mid + 150, 150));
        spots.Add("E", new Vector2(Mid + 265, -60));
        return spots;
    }

    /// <summary>
    /// The test is strict: a point exactly r from a spot is not near it.
    /// </summary>
    static bool NearSpot(float u, float v, float r)
    {
        foreach (var m in CitySpots())
            if (Vector2.Distance(m.Value, new Vector2(u, v)) < r) return true;
        return false;
    }

    /// <summary>Dimensions d'un modèle : celles de WEModelInfo, sinon celles du mesh.</summary>
    private static Vector3 SizeOf(GameObject g)
    {
        var info = g.GetComponent<WEModelInfo>();
        if (info) return info.Size;
        var mf = g.GetComponent<MeshFilter>();
        // A template without a mesh falls back to a 20 × 20 × 15 size.
        if (!mf || !mf.sharedMesh) return new Vector3(20, 20, 15);
        return mf.sharedMesh.bounds.size;
    }

    /// <summary>
    /// Le plan de la ville : rues, immeubles le long des rues et maisons sur
    /// les bandes extérieures, sans toucher ni chaussée, ni rivière, ni point d'intérêt.
    /// </summary>
    static void PlanCity(System.Random rng, List<GameObject> houses,
                         List<KeyValuePair<GameObject, Vector3>> privateHouses)
    {
        cityPlan.Clear();
        // Réseau de rues en segments (u0, v0, u1, v1) en coordonnées de ville.
        roads.Clear(); roadW.Clear();
        // The main street runs along u and the avenue along v through Mid. The core grid lies
        // within ±126/±130, and the outer rows and streets at 200 and 300 are linked by short
        // connectors.
        Road(10, 0, D - 10, 0, 14); // artère principale
        Road(Mid, vMin + 5, Mid, vMax - 5, 14); // avenue transversale
        foreach (float v in new[] { -65f, 65f }) Road(Mid - 126f, v, Mid + 126f, v, 7); // artères locales
        foreach (float du in new[] { -126f, -62f, 62f, 126f }) Road(Mid + du, -130f, Mid + du, 130f, 7); // rues transversales
        foreach (float r in new[] { -200f, 200f }) Road(Mid - 300f, r, Mid + 300f, r, 8); // rangées extérieures
        foreach (float dv in new[] { -300f, -200f, 200f, 300f }) Road(Mid + dv, -300f, Mid + dv, 300f, 7); // rues extérieures
        foreach (float vv in new[] { -130f, 130f }) Road(Mid - 300f, vv, Mid - 126f, vv, 6); // raccords des lotissements
        foreach (float vv in new[] { -130f, 130f }) Road(Mid + 126f, vv, Mid + 300f, vv, 6);
        // Modèles de la ville, sinon les immeubles en ruine du bourg.
        List<GameObject> all = WEModels.City();
        // When there are no city models, four ruined town buildings chosen by name suffix are used
        // instead.
        if (all.Count == 0)
            foreach (var b in WEModels.Town())
                if (b && (b.name.EndsWith("Building01RuinedV01") || b.name.EndsWith("Building02RuinedV01")
                    || b.name.EndsWith("Building03RuinedV01") || b.name.EndsWith("Building03RuinedV02")))
                    all.Add(b);
        var ok = new List<GameObject>(); var dmg = new List<GameObject>();
        // Templates are split by "Ruined" in the name. Each list borrows the other when it is
        // empty, so as long as ok has any entry, neither random pick below indexes an empty list.
        foreach (var b in all) if (b) (b.name.Contains("Ruined") ? dmg : ok).Add(b);
        if (ok.Count == 0) ok.AddRange(dmg);
        if (dmg.Count == 0) dmg.AddRange(ok);
        Debug.Log("[WE] Bakhmout : " + ok.Count + " immeubles intacts, " + dmg.Count + " bombardés");
        // Immeubles le long des rues, serrés mais jamais sur la chaussée, la
        // rivière ou un point d'intérêt.
        if (ok.Count > 0)
        {
            // Îlots : (u0, u1, v0, v1, part d'immeubles bombardés).
            List<float[]> stretches = new List<float[]>();
            // Quatre bandes le long de u, de plus en plus ruinées.
            foreach (var p in new[] { new[]{-195f,-135}, new[]{-125f,-5}, new[]{5f,125}, new[]{135f,SerebWall} })
            {
                stretches.Add(new float[] { -295, -205, p[0], p[1], 0.25f });
                stretches.Add(new float[] { -195, -132, p[0], p[1], 0.35f });
                stretches.Add(new float[] { 132, SerebWall, p[0], p[1], 0.6f });
                stretches.Add(new float[] { 205, 295, p[0], p[1], 0.7f });
            }
            // Cœur de la ville : un quadrillage entre les rues locales.
            foreach (var a in new[] { new[]{-120f,-68}, new[]{-56f,-9}, new[]{9f,56}, new[]{68f,120} })
                foreach (var b in new[] { new[]{-124f,-71}, new[]{-59f,-9}, new[]{9f,59}, new[]{71f,124} })
                    stretches.Add(new float[] { a[0], a[1], b[0], b[1], 0.45f });
            // Îlots entre le cœur et les rangées extérieures.
            foreach (var s in new[] { new[]{-115f,-5}, new[]{5f,115} })
            {
                stretches.Add(new float[] { s[0], s[1], 135, SerebWall, 0.4f });
                stretches.Add(new float[] { s[0], s[1], -195, -135, 0.5f });
            }
            // Each stretch holds a u range relative to Mid, a v range, and the chance that a
            // damaged template is drawn.
            foreach (var st in stretches)
            {
                float u0 = st[0] + 4, u1 = st[1];
                float left = st[2], right = st[3];
                int guard = 0;
                // Buildings are laid along u from 4 past the start. The guard limits each stretch
                // to 40 draws, and the walk stops once fewer than 8 remain.
                while (u0 < u1 - 8 && guard++ < 40)
                {
                    GameObject tpl = (rng.NextDouble() < st[4]) ? dmg[rng.Next(dmg.Count)] : ok[rng.Next(ok.Count)];
                    Vector3 ext = SizeOf(tpl);
                    float len = ext.x;
                    float foot = ext.z;
                    // A building that would overrun the stretch makes the walk step 4 and draw
                    // again, which uses up a guard count.
                    if (u0 + len > u1) { u0 = u0 + 4f; continue; }
                    float u = u0 + len * 0.5f;
                    var falgs = new List<float[]>();
                    // There is a row 3 m inside each v edge, facing -1 and +1, and a middle row
                    // with a random facing if the strip is wider than three footprints plus 20. A
                    // 53-wide core block with foot 15 (65 needed) gets none.
                    falgs.Add(new float[] { left + foot * 0.5f + 3f, -1 });
                    falgs.Add(new float[] { right - foot * 0.5f - 3f, 1 });
                    if (right - left > foot * 3 + 20)
                        falgs.Add(new float[] { (left + right) * 0.5f, (rng.NextDouble() < 0.5) ? -1 : 1 });
                    foreach (var fl in falgs)
                    {
                        // About 3% of slots are left empty at random.
                        if (rng.NextDouble() < 0.03) continue;
                        float u2 = Mid + u, v = fl[0];
                        if (Mathf.Abs(u2 - RiverU(v)) < len * 0.5f + 12) continue;
                        if (NearSpot(u2, v, 20 + len * 0.5f)) continue;
                        // The road margin shrinks with the building's smaller side, so small
                        // buildings can sit closer to the carriageway.
                        if (OnRoad(u2, v, Mathf.Min(len, foot) * 0.5f - 1)) continue;
                        cityPlan.Add(new CityBuilding(){Tpl = tpl, U = u2, V = v, Face = V * fl[1]});
                        // The pad radius is half the footprint diagonal; len 20 and foot 15 give
                        // 12.5.
                        housePads.Add(new Vector3(u2, v, Mathf.Sqrt(len * len + foot * foot) * 0.5f));
                    }
                    // The next building starts after a 3–6 m gap.
                    u0 += len + 3f + (float)rng.NextDouble() * 3f;
                }
            }
        }
        // Maisons sur les bandes extérieures de la cité, loin des immeubles,
        // des rues, de la rivière et de la voie ferrée.
        if (houses != null && houses.Count > 0)
            foreach (var band in new[] { new[] { -330f, -210f }, new[] { 210f, 295f } })
                for (float u = -296f; u < 296; u += 21f)
                    for (float v = band[0]; v < band[1]; v += 24f)
                    {
                        if (rng.NextDouble() < 0.08) continue;
                        // Jitter moves each house 4–10 along u and 5–12 along v from its slot
                        // corner.
                        float su = Mid + u + 4 + (float)rng.NextDouble() * 6;
                        float sv = v + 5 + (float)rng.NextDouble() * 7;
                        if (Mathf.Abs(su - RiverU(sv)) < 16) continue;
                        if (OnRoad(su, sv, 6)) continue;
                        if (NearSpot(su, sv, 18)) continue;
                        if (Mathf.Abs(sv - RailV) < PadSize) continue;
                        GameObject tpl = houses[rng.Next(houses.Count)];
                        float r = RadiusOf(tpl) + 1;
                        bool close = false;
                        // A house is rejected if its radius plus any pad's radius exceeds the
                        // distance between them. Because each accepted house adds its own pad,
                        // houses also keep apart from each other.
                        foreach (var p in housePads)
                            if (Vector2.Distance(new Vector2(p.x, p.y), new Vector2(su, sv)) < p.z + r) { close = true; break; }
                        if (close) continue;
                        // The z component holds the facing, -1 or +1.
                        privateHouses.Add(new KeyValuePair<GameObject, Vector3>(tpl, new Vector3(su, sv, rng.NextDouble() < 0.5 ? -1 : 1)));
                        housePads.Add(new Vector3(su, sv, RadiusOf(tpl) + 1));
                    }
        Debug.Log("[WE] Bakhmout : " + cityPlan.Count + " immeubles, " + privateHouses.Count + " maisons, " + roads.Count + " rues");
    }
}
