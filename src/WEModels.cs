using System.Collections.Generic;
using UnityEngine;
using DordaLin;

public static class WEModels
{
    // Every prefab loaded from Resources/DordaLin/Models.
    static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();

    public static GameObject Get(string name)
    {
        // A failed load is cached as null too, so a missing model is looked up and warned about
        // only once.
        if (!cache.TryGetValue(name, out GameObject go))
        {
            go = Resources.Load<GameObject>("DordaLin/Models/" + name);
            cache[name] = go;
            if (!go) Debug.LogWarning("[WE] modèle introuvable : " + name);
        }
        return go;
    }

    // The US side rides in HMMWVs, the Russian side in Tigr vehicles.
    public static bool Humvee(int team) { return team == 0; }

    /// <summary>
    /// When set, a team 1 vehicle claims a Tigr without the host check or the one-live-Tigr limit.
    /// </summary>
    public static bool ForceTigr = false; // force the Tigr model

    // Team 1 gets one live Tigr at a time; only the host (or offline play) picks it.
    static readonly HashSet<WEVehicle> tigrs = new HashSet<WEVehicle>();

    public static bool IsTigr(WEVehicle v)
    {
        // A destroyed vehicle tests false here.
        return v && tigrs.Contains(v);
    }

    public static bool ClaimTigr(WEVehicle v)
    {
        if (!v || v.Team != 1) return false;
        bool ok = ForceTigr;
        // A networked client never claims unless ForceTigr is set.
        if (!ok && (!WENet.Active || WENet.IsHost))
        {
            ok = true;
            // Destroyed Unity objects compare equal to null, so this drops them from the set.
            tigrs.RemoveWhere(x => !x); // destroyed vehicles
            // Wrecked Tigrs stay in the set but no longer block a new claim.
            foreach (WEVehicle o in tigrs)
                if (o && !o.Wrecked) ok = false;
        }
        if (ok) tigrs.Add(v);
        return ok;
    }

    // Layer given to a transform and every child.
    static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform c in t) SetLayer(c, layer);
    }

    /// <summary>
    /// Also true when t is root itself.
    /// </summary>
    static bool Under(Transform t, Transform root)
    {
        for (; t; t = t.parent)
            if (t == root) return true;
        return false;
    }

    // Replace a vehicle's look by a model prefab. `hide` are parts of the model to
    // switch off, `keep` a stock group whose meshes stay visible. WheelColliders stay
    // at the stock size. Returns false if the model or the vehicle can't be used.
    public static bool Reskin(WEVehicle v, string prefab, string[] hide, Transform keep)
    {
        GameObject src = Get(prefab);
        if (!src || !v) return false;
        var info = src.GetComponent<WEModelInfo>();

        Transform t = v.transform;
        Transform model = t.Find("Model");

        // Collect the wheel colliders and their wheel mesh holders.
        var wheels = new List<WheelCollider>();
        var meshHomes = new List<Transform>();
        foreach (Transform c in t)
        {
            // "Wheel model N" also starts with "Wheel ", so the mesh holders are skipped here.
            if (!c.name.StartsWith("Wheel ") || c.name.StartsWith("Wheel model")) continue;
            WheelCollider wc = c.GetComponent<WheelCollider>();
            // The text after "Wheel " must be an integer, so "Wheel 3" pairs with "Wheel model 3".
            // meshHomes stays index-aligned with wheels and may hold null.
            if (!wc || !int.TryParse(c.name.Substring(6), out int i)) continue;
            wheels.Add(wc);
            meshHomes.Add(t.Find("Wheel model " + i));
        }

        // Fit the model: scale it so its wheel span matches the colliders'.
        if (wheels.Count < 2 || !info || info.WheelSpanZ < 0.1f) return false;
        // Contact points in vehicle space: each sits 55% of its suspension travel below the
        // collider. A travel of 0.3 puts it 0.165 lower.
        Vector3 wc0 = Vector3.zero;
        float dia = 0f, minZ = float.MaxValue, maxZ = float.MinValue;
        var cols = new List<Vector3>();
        foreach (WheelCollider wc in wheels)
        {
            Vector3 p = wc.transform.localPosition - Vector3.up * wc.suspensionDistance * 0.55f;
            cols.Add(p);
            wc0 += p;
            // Sums radii. The division below turns this into a mean radius.
            dia += wc.radius;
            minZ = Mathf.Min(minZ, p.z);
            maxZ = Mathf.Max(maxZ, p.z);
        }
        wc0 /= wheels.Count;
        dia /= wheels.Count;
        // Scale is collider wheelbase over model wheelbase. A span of 3.3 against a model span of
        // 330 gives 0.01.
        float s = (maxZ - minZ) / info.WheelSpanZ;
        if (s < 0.0005f || s > 2000f) return false;

        // Build the model directly under the vehicle, with the vehicle's frame.
        GameObject m = Object.Instantiate(src, t);
        m.name = "WE model";
        m.transform.localRotation = Quaternion.identity;
        m.transform.localScale = Vector3.one * s;
        // This only lands the model's wheel centroid on wc0 because the rotation above is
        // identity.
        m.transform.localPosition = wc0 - info.WheelCentroid * s;
        int layer = model ? model.gameObject.layer : v.gameObject.layer;
        SetLayer(m.transform, layer);
        foreach (string n in hide)
        {
            // Searched at any depth. Names that are not found are ignored.
            Transform h = Find(m.transform, n);
            if (h) h.gameObject.SetActive(false);
        }

        // Wheel meshes: each moves onto the nearest collider's wheel holder, scaled
        // to the collider's radius.
        float fit = Mathf.Clamp(dia / Mathf.Max(0.05f, info.WheelRadius * s), 0.6f, 1.5f);
        var wheelsIn = new List<Renderer>();
        // Any renderer whose name contains "wheel", in any case, counts as a wheel mesh.
        foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
            if (r.name.IndexOf("Wheel", System.StringComparison.OrdinalIgnoreCase) >= 0) wheelsIn.Add(r);
        foreach (Renderer r in wheelsIn)
        {
            Transform tr = r.transform;
            // Same vehicle-local space as cols, so distances compare directly. Several meshes may
            // share one holder.
            Vector3 lc = t.InverseTransformPoint(r.bounds.center);
            int best = -1;
            float bd = float.MaxValue;
            for (int i = 0; i < cols.Count; i++)
            {
                float d = (cols[i] - lc).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            Transform home = best >= 0 ? meshHomes[best] : null;
            // No "Wheel model N" for that collider: the mesh stays in the model.
            if (!home) continue;
            // Taken in world space before reparenting, because it gets scaled below.
            Vector3 off = tr.position - r.bounds.center; // offset to its bbox center
            tr.SetParent(home, true);
            // fit is the mean collider radius over the model's scaled wheel radius, clamped to
            // 0.6–1.5. Radius 0.45 against 50 × 0.01 gives 0.9. The 0.05 floor avoids dividing by
            // zero.
            tr.localScale *= fit;
            // Puts the mesh's bbox center on the holder origin.
            tr.position = home.position + off * fit;
            // The model brings its own wheel.
            Transform rim = home.Find("Tyre and rim");
            if (rim) rim.gameObject.SetActive(false);
        }
        // The holders now carry model meshes, so they take the model's layer.
        foreach (Transform h in meshHomes)
            if (h) SetLayer(h, layer);

        // Stop drawing the stock meshes, except those under `keep` and "WE " parts.
        if (model)
        {
            // forceRenderingOff hides the meshes but leaves their objects and components active.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!r) continue;
                if (keep && Under(r.transform, keep)) continue;
                if (r.name.StartsWith("WE ")) continue;
                r.forceRenderingOff = true;
            }
        }

        // Shadows from the model instead of its stock meshes.
        foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        // The wheel meshes were moved out of m above, so the loop over m misses them.
        foreach (Transform h in meshHomes)
            if (h) foreach (Renderer r in h.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        Debug.Log("[WE] véhicule " + v.name + " : modèle " + prefab + " (échelle " + s.ToString("F2") +
                  ", " + wheelsIn.Count + " roues)");
        return true;
    }

    /// <summary>
    /// Depth-first search that returns the first match, t included, or null.
    /// </summary>
    public static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform c in t)
        {
            Transform r = Find(c, name);
            if (r) return r;
        }
        return null;
    }

    // A drone's model for the given kind; its WEModelInfo and colliders are destroyed.
    public static GameObject DroneInstance(Transform parent, int kind)
    {
        // Kinds outside 0–2 get no model here and return null. Only kind 0 falls back to the plain
        // drone.
        string name = kind == 2 ? "test_fpv_fiber" : kind == 1 ? "test_fpv" : kind == 0 ? "test_fpv_heavy" : null;
        GameObject src = name != null ? Get(name) : null;
        if (kind == 0 && !src) src = Get("test_fpv");
        if (!src) return null;
        GameObject m = Object.Instantiate(src, parent, false);
        m.name = "WE drone model";
        // The fiber model gets a fiber exit point and the base drone's warhead on top.
        if (kind == 2 && name == "test_fpv_fiber")
        {
            Transform fiber = new GameObject("WE fiber out").transform;
            fiber.SetParent(m.transform, false);
            fiber.localPosition = new Vector3(0f, 0.035f, -0.3f);
            // The warhead is cloned from the prefab asset, not from an instance.
            GameObject basic = Get("test_fpv");
            Transform wh = basic ? Find(basic.transform, "Warhead") : null;
            if (wh)
            {
                GameObject w = Object.Instantiate(wh.gameObject, m.transform, false);
                w.name = "WE top warhead";
                w.transform.localPosition = wh.localPosition;
                w.transform.localRotation = wh.localRotation;
                Bounds body = default, nose = default;
                bool hasB = false, hasN = false;
                foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
                {
                    // IsChildOf also holds for the warhead root. Its renderers form the nose, all
                    // others the body.
                    if (r.transform.IsChildOf(w.transform))
                    { if (!hasN) { nose = r.bounds; hasN = true; } else nose.Encapsulate(r.bounds); }
                    else
                    { if (!hasB) { body = r.bounds; hasB = true; } else body.Encapsulate(r.bounds); }
                }
                if (hasB && hasN)
                {
                    // Place the warhead on top of the body.
                    Vector3 spot = new Vector3(body.center.x, body.max.y + nose.extents.y * 0.7f,
                        body.center.z + nose.extents.z * 0.25f);
                    w.transform.position += spot - nose.center;
                }
            }
        }
        // Destroy runs at the end of the frame, so these components still exist until then.
        foreach (WEModelInfo i in m.GetComponentsInChildren<WEModelInfo>(true)) Object.Destroy(i);
        foreach (Collider c in m.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        return m;
    }

    /// <summary>
    /// top is the height from the model's bounds center to its top. It is 0.1 with no renderers,
    /// and 0.12 when no prefab loads and none is set from info.
    /// </summary>
    public static Transform Drone(Transform parent, int kind, out float top)
    {
        top = 0.12f;
        GameObject m = DroneInstance(parent, kind);
        if (m)
        {
            // Scale the model, then center its bounds on the parent.
            float s = 0.88f;
            // Scaled before measuring, so the bounds and top include the 0.88.
            m.transform.localScale = Vector3.one * s;
            // Its own WheelColliders and BoxColliders are markers, not gear.
            foreach (WEModelInfo i in m.GetComponentsInChildren<WEModelInfo>(true)) Object.Destroy(i);
            foreach (Collider c in m.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            Bounds b = default;
            bool any = false;
            foreach (Renderer r in m.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Moves the bounds center onto the parent's origin.
            if (any) m.transform.position -= b.center - parent.position;
            top = any ? (b.max.y - b.center.y) : 0.1f;
            foreach (Transform t in m.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = parent.gameObject.layer;
                // "Prop_" nodes other than "_mesh" ones get Dir -1 at negative local x and 1
                // otherwise.
                if (t.name.StartsWith("Prop_") && !t.name.EndsWith("_mesh"))
                    t.gameObject.AddComponent<WEPovProp>().Dir = t.localPosition.x < 0 ? -1 : 1;
            }
            return m.transform;
        }
        // Kind 3 always reaches this fallback, since DroneInstance has no model for it.
        GameObject go = Get("drone_fpv");
        if (!go) return null;
        GameObject basic = Object.Instantiate(go, parent, false);
        basic.name = "WE drone model";
        basic.layer = parent.gameObject.layer;
        // Only direct children get the layer, not deeper ones.
        foreach (Transform t in basic.transform) t.gameObject.layer = parent.gameObject.layer;
        var info = basic.GetComponent<WEModelInfo>();
        if (info) top = info.Top;
        // Kind 3 has its warhead hidden.
        Transform warhead = basic.transform.Find("Warhead");
        if (warhead && kind == 3) warhead.gameObject.SetActive(false);
        // Kind 3: smaller, with a light grey look.
        if (kind == 3)
        {
            basic.transform.localScale = Vector3.one * 0.85f;
            top *= 0.85f;
            foreach (Renderer r in basic.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials returns per-renderer copies, so the grey does not change the
                // shared assets.
                Material[] ms = r.materials;
                foreach (Material mt in ms) mt.color = new Color(0.82f, 0.83f, 0.85f);
                r.materials = ms;
            }
        }
        foreach (Renderer r in basic.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return basic.transform;
    }

    /// <summary>
    /// Loaded on first use, then kept. Callers get the cached list itself, so changing it changes
    /// the cache.
    /// </summary>
    static List<GameObject> town;
    static List<GameObject> play, city, village;

    // Prefabs with a mesh, per folder, sorted by name.
    public static List<GameObject> Town()
    {
        return town ?? (town = LoadDir("Town"));
    }

    public static List<GameObject> Play()
    {
        return play ?? (play = LoadDir("Play"));
    }

    public static List<GameObject> City()
    {
        return city ?? (city = LoadDir("City"));
    }

    public static List<GameObject> Village()
    {
        return village ?? (village = LoadDir("Village"));
    }

    // Nature props, named we_<kind>_...
    static List<GameObject> nature;
    static List<GameObject> trench;

    static List<GameObject> Nature()
    {
        return nature ?? (nature = LoadDir("Nature"));
    }

    public static List<GameObject> NatureOf(string kind)
    {
        // Builds a new filtered list on each call. "tree" matches "we_tree_...".
        return Nature().FindAll(delegate(GameObject g) { return g.name.StartsWith("we_" + kind + "_"); });
    }

    public static List<GameObject> NatureAll()
    {
        return Nature();
    }

    public static List<GameObject> TrenchPieces()
    {
        return trench ?? (trench = LoadDir("Trench"));
    }

    static List<GameObject> LoadDir(string dir)
    {
        var list = new List<GameObject>();
        // Only prefabs with a MeshFilter on their root are kept.
        foreach (GameObject go in Resources.LoadAll<GameObject>("DordaLin/Models/" + dir))
            if (go && go.GetComponent<MeshFilter>()) list.Add(go);
        // Ordinal sort keeps the order independent of culture and load order.
        list.Sort(delegate(GameObject a, GameObject b) { return string.CompareOrdinal(a.name, b.name); });
        Debug.Log("[WE] " + dir + " : " + list.Count + " modèles disponibles");
        return list;
    }
}
