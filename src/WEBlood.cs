/*
 * Places blood stains as flat, soft-edged textured discs. Wound passes a hit on a body part to its
 * owner's skin, Spot builds one disc object at a given pose, and Ground raycasts downward to put a
 * stain on the floor. The disc mesh, the mask texture and one material each for wounds and pools
 * are built on first use and then shared by every stain. Ground queues only drops, not pools, and
 * caps that queue at MaxDrops; Trim can shorten it further.
 */
using UnityEngine;

/// <summary>Пятна крови: на ранах и на земле.</summary>
public static class WEBlood
{
    public static bool OldOff = true;
    static Material woundMat;
    public static void Wound(DordaLin.WEBone zone, Vector3 point, Vector3 normal, Vector3 direction)
    {
        if (Application.isBatchMode || !zone) return;
        var torso = zone.Owner;
        if (!torso) return;
        // The stain goes on the body's skin, child of the struck part's bone.
        var skin = WESkin.Of(torso);
        if (skin) skin.AddWound(zone.transform, point, normal);
    }
    static Material poolMat;
    static Mesh disc;
    /// <summary>
    /// Builds a fan of 18 triangles once, around a centre vertex, with a wobbly rim radius between
    /// 0.32 and 0.5. At angle 0 the radius is 0.5 × (0.82 + 0.18 × sin 1.3) ≈ 0.497. UVs map the
    /// disc's XZ plane onto the texture, with the centre at (0.5, 0.5).
    /// </summary>
    static Mesh Disc()
    {
        if (disc) return disc;
        var vert = new Vector3[19]; var nor = new Vector3[19]; var uv = new Vector2[19]; var tri = new int[54];
        vert[0] = Vector3.zero; nor[0] = Vector3.up; uv[0] = new Vector2(0.5f, 0.5f);
        for (int i = 0; i < 18; i++)
        {
            float a = i * Mathf.PI * 2 / 18;
            float r = 0.5f * (0.82f + 0.18f * Mathf.Sin(a * 3 + 1.3f) * Mathf.Cos(a * 5));
            vert[i + 1] = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
            nor[i + 1] = Vector3.up;
            uv[i + 1] = new Vector2(0.5f + vert[i + 1].x, 0.5f + vert[i + 1].z);
            tri[i * 3] = 0; tri[i * 3 + 1] = (i + 1) % 18 + 1; tri[i * 3 + 2] = i + 1;
        }
        disc = new Mesh { name = "WE blood", vertices = vert, normals = nor, uv = uv, triangles = tri };
        disc.RecalculateBounds();
        return disc;
    }
    /// <summary>
    /// Caches one material per kind, so every stain of that kind shares it and any change to it
    /// shows on all of them.
    /// </summary>
    static Material Mat(bool pool)
    {
        if (pool && poolMat) return poolMat;
        if (!pool && woundMat) return woundMat;
        var m = new Material(Shader.Find("Standard")) { name = pool ? "WE blood pool" : "WE blood wound" };
        // лужа темнее раны
        m.color = pool ? new Color(0.24f, 0.012f, 0.008f, 0.95f) : new Color(0.30f, 0.020f, 0.012f, 0.90f);
        m.SetFloat("_Glossiness", pool ? 0.86f : 0.75f); m.SetFloat("_Metallic", 0f);
        // текстура маски — края неровные и размытые
        m.mainTexture = Soft();
        // прозрачный рендер
        m.SetFloat("_Mode", 2f); m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON"); m.EnableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // Queue 2460 draws the blended stains after opaque and alpha-tested geometry but before
        // the default transparent queue at 3000.
        m.renderQueue = 2460;
        if (pool) poolMat = m; else woundMat = m; return m;
    }
    static Texture2D soft;
    static Texture2D Soft()
    {
        if (soft) return soft;
        soft = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "WE blood soft" };
        var rnd = new System.Random(7); float ox = (float)rnd.NextDouble() * 10, oy = (float)rnd.NextDouble() * 10;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float dx = (x + 0.5f) / 128 - 0.5f, dy = (y + 0.5f) / 128 - 0.5f;
                float r = Mathf.Sqrt(dx * dx + dy * dy) * 2;
                // неровность контура: два слоя шума, чтобы у краёв была живая бахрома
                float rough = Mathf.PerlinNoise(ox + dx * 5, oy + dy * 5) * 0.45f
                            + Mathf.PerlinNoise(oy + dx * 13, ox + dy * 13) * 0.15f;
                // Alpha is full where r ≤ 0.45 + rough and zero past r = 0.7 + rough. With rough
                // 0.3 the stain is solid out to r 0.75 and faded out by r 1.0.
                float a = Mathf.Clamp01((1 - r + rough - 0.3f) * 4f);
                float v = 0.75f + 0.25f * Mathf.PerlinNoise(ox + dx * 20, oy + dy * 20);
                soft.SetPixel(x, y, new Color(v, v, v, a));
            }
        soft.Apply();
        return soft;
    }
    public static Transform Spot(Vector3 at, Vector3 up, float size, bool pool, Transform parent)
    {
        var surface = new GameObject(pool ? "WE blood pool" : "WE wound");
        surface.AddComponent<MeshFilter>().sharedMesh = Disc();
        var r = surface.AddComponent<MeshRenderer>();
        r.sharedMaterial = Mat(pool); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = true;
        var t = surface.transform;
        // Turns the disc's up axis onto the surface normal, then adds a random spin around it so
        // that repeated stains don't line up.
        t.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        // Y scale stays 1 because the disc is flat; Z is stretched 0.75 to 1.1 times to make an
        // oval.
        t.localScale = new Vector3(size, 1f, size * Random.Range(0.75f, 1.1f));
        if (parent) t.SetParent(parent, true);
        return t;
    }
    /// <summary>Убирает капли крови с земли, оставляя только нужное количество новейших. Лужи не трогаются.</summary>
    public static void Trim(int keep)
    {
        // Removes the oldest first. Entries already destroyed elsewhere are dequeued without a
        // Destroy call but still count toward the trim.
        while (drops.Count > keep)
        {
            var d = drops.Dequeue();
            if (d) Object.Destroy(d.gameObject);
        }
    }
    static readonly System.Collections.Generic.Queue<Transform> drops = new System.Collections.Generic.Queue<Transform>();
    const int MaxDrops = 40;
    /// <summary>Ищет землю под точкой и кладёт на неё пятно крови.</summary>
    public static Transform Ground(Vector3 above, float size, bool pool)
    {
        RaycastHit hit = default; bool got = false; float best = float.MaxValue;
        // Casts from 0.4 above the point down 3 units, ignoring layer 8 and triggers. Keeps the
        // nearest hit that has no rigidbody, is not under a body bone and is no steeper than about
        // 57 degrees.
        foreach (RaycastHit h in Physics.RaycastAll(above + Vector3.up * 0.4f, Vector3.down, 3f, ~(1 << 8), QueryTriggerInteraction.Ignore))
            if (!h.rigidbody && !h.collider.GetComponentInParent<DordaLin.WEBone>() && h.normal.y >= 0.55f && h.distance < best)
            { best = h.distance; hit = h; got = true; }
        if (!got) return null;
        // Pools are lifted 12 mm and drops 8 mm off the surface along its normal, to keep them
        // clear of the ground.
        var t = Spot(hit.point + hit.normal * (pool ? 0.012f : 0.008f), hit.normal, size, pool, null);
        if (!pool)
        {
            // самые старые капли убираются
            drops.Enqueue(t);
            // Destroys the oldest drops beyond MaxDrops; pools are never queued, so they are not
            // removed here.
            while (drops.Count > MaxDrops)
            {
                var d = drops.Dequeue();
                if (d) Object.Destroy(d.gameObject);
            }
        }
        return t;
    }
}
