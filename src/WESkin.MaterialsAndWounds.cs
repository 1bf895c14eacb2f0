/*
 * Builds and caches the materials and meshes that dress a skeleton body: outfit textures composed
 * per piece from a zone mask, a first-person body mesh without its neck and head triangles, the
 * head and tape materials, and a shared ring mesh. The caches live in static dictionaries and
 * fields, so each combination or source mesh is built once, and most failed builds are cached as
 * null so they are not retried. On each skin, wounds are blood spots parented to the hit part's
 * bone; Bleed grows them over time and spreads a ground pool under a dead body once it is at rest.
 * Create checks every required bone before it instantiates the prefab and calls Setup, and it
 * destroys the object on any failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>Carcasse du mannequin Giant Assets : fusion de rendu pour rester à 1 batch.</summary>
public partial class WESkin : MonoBehaviour
{
    /// <summary>Tenue composée par pièce : Dominance. Même combinaison partout : le matériau d'équipe, et rien d'autre.</summary>
    public static Material MixMat(int team, int top, int pants, int vest)
    {
        // When all three pieces match, the plain squad material is used and no texture is
        // composed.
        if (top == pants && pants == vest) return SquadMat(team, top);
        string key = "mix_" + team + "_" + top + "_" + pants + "_" + vest;
        // A cached null means an earlier attempt failed, and it is returned without another try.
        if (bodyMats.TryGetValue(key, out var mc)) return mc;
        mc = null;
        try
        {
            // zonesTried is set before the load, so the zone mask is read at most once per run,
            // even if the load fails.
            if (!zonesTried)
            {
                zonesTried = true;
                var zt = Img("zones", true, true);
                if (zt)
                {
                    var px = zt.GetPixels32();
                    zones = new byte[px.Length];
                    // Only the red channel is kept: 2 selects pants, 1 selects top, and any other
                    // value selects vest.
                    for (int i = 0; i < px.Length; i++) zones[i] = px[i].r;
                    UnityEngine.Object.Destroy(zt);
                }
            }
            var basePx = SquadPixels(team, top);
            var pantsPx = SquadPixels(team, pants);
            var vestPx = SquadPixels(team, vest);
            // Every pixel array must match the mask length; otherwise mc stays null and that null
            // is cached below.
            if (zones != null && basePx != null && pantsPx != null && vestPx != null
                && basePx.Length == zones.Length && pantsPx.Length == basePx.Length && vestPx.Length == basePx.Length)
            {
                var px = new Color32[basePx.Length];
                for (int i = 0; i < px.Length; i++)
                    px[i] = zones[i] == 2 ? pantsPx[i] : zones[i] == 1 ? basePx[i] : vestPx[i];

                // The texture is taken as square, with side equal to the square root of the pixel
                // count, e.g. 262144 pixels give 512.
                int n = Mathf.RoundToInt(Mathf.Sqrt(px.Length));
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, true, false) { name = "WE " + key };
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.anisoLevel = 2;
                tex.SetPixels32(px);
                // Apply(true, true) builds the mipmaps and makes the texture non-readable, which
                // drops its CPU-side copy.
                tex.Apply(true, true);
                mc = NewMat("WE " + key);
                mc.mainTexture = tex;
                if (bodyNrm)
                {
                    mc.SetTexture("_BumpMap", bodyNrm);
                    mc.EnableKeyword("_NORMALMAP");
                }
                mc.SetFloat("_Glossiness", 0.12f);
            }
        }
        catch (Exception e) { Debug.LogWarning("[WESkin] tenue composée : " + e.Message); mc = null; }
        // The result is stored even when it is null, so both success and failure are remembered
        // for this key.
        bodyMats[key] = mc;
        return mc;
    }

    /// <summary>
    /// Returns the index of the team's squad whose colour is nearest in squared RGB distance, with
    /// alpha ignored; team is clamped to 0 or 1, ties keep the earlier index, and an empty list
    /// yields 0.
    /// </summary>
    static int NearestSquad(int team, Color c)
    {
        var ts = WEFactions.Squads[Mathf.Clamp(team, 0, 1)];
        int best = 0; float bd = float.MaxValue;
        for (int i = 0; i < ts.Length; i++)
        {
            var d = ts[i].Color - c;
            float dist = d.r * d.r + d.g * d.g + d.b * d.b;
            if (dist < bd) { bd = dist; best = i; }
        }
        return best;
    }


    /// <summary>Corps en 1re personne : copie du maillage sans les triangles portés par les os du cou et de la tête.</summary>
    static Mesh FpMesh(SkinnedMeshRenderer smr)
    {
        Mesh src = smr ? smr.sharedMesh : null;
        if (!src) return null;
        // A mesh this method already produced, recognised by its name, is returned unchanged.
        if (src.name == "WE body FP") return src;
        if (fpBodies.TryGetValue(src, out var cached)) return cached;
        // A null placeholder goes in before the build, so an unreadable or failing mesh is not
        // attempted again and later calls get null.
        fpBodies[src] = null;
        try
        {
            var mesh = src;
            if (!mesh || !mesh.isReadable)
            { Debug.LogWarning("[WESkin] maillage non lisible : pas de corps 1re personne"); return null; }
            var bs = smr.bones;
            var hide = new bool[bs.Length];
            for (int i = 0; i < bs.Length; i++)
            {
                if (!bs[i]) continue;
                var n = bs[i].name;
                // The prefix up to the last colon is stripped, so a name like "rig:Neck1" still
                // matches.
                int c = n.LastIndexOf(':'); if (c >= 0) n = n.Substring(c + 1);
                hide[i] = n.StartsWith("Neck") || n.StartsWith("Head");
            }
            var bw = mesh.boneWeights;
            // Bone weights must cover every vertex, or no first-person mesh is made.
            if (bw == null || bw.Length != mesh.vertexCount) return null;
            var fp = UnityEngine.Object.Instantiate(mesh); fp.name = "WE body FP";
            var tris = new List<int>();
            for (int si = 0; si < mesh.subMeshCount; si++)
            {
                var t = mesh.GetTriangles(si); tris.Clear();
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    int a = t[k], b = t[k + 1], c = t[k + 2];
                    // A triangle is dropped if any one of its three vertices is hidden.
                    if (!Hidden(bw[a], hide) && !Hidden(bw[b], hide) && !Hidden(bw[c], hide))
                    { tris.Add(a); tris.Add(b); tris.Add(c); }
                }
                // calculateBounds is false, so the copy keeps the bounds of the full mesh.
                fp.SetTriangles(tris, si, false);
            }
            cached = fp;
            fpBodies[src] = fp;
        }
        catch (Exception e) { Debug.LogException(e); cached = null; }
        return cached;
    }
    /// <summary>
    /// A vertex counts as hidden only when its first bone influence is a neck or head bone with
    /// weight above 0.4; a vertex with 0.35 on Head stays visible.
    /// </summary>
    static bool Hidden(BoneWeight w, bool[] hide)
    {
        int i = w.boneIndex0;
        return i >= 0 && i < hide.Length && hide[i] && w.weight0 > 0.4f;
    }

    static Material HeadMat()
    {
        // One head material is shared by all skins and built on first use.
        if (headMat) return headMat;
        headMat = NewMat("WE head");
        if (headTex) headMat.mainTexture = headTex;
        if (headNrm) { headMat.SetTexture("_BumpMap", headNrm); headMat.EnableKeyword("_NORMALMAP"); }
        headMat.SetFloat("_Glossiness", 0.3f);
        return headMat;
    }

    /// <summary>Matériau mat-plastique coloré pour une sangle. Un par couleur.</summary>
    public static Material TapeMat(Color c)
    {
        // The key packs 8-bit RGB into one int and ignores alpha, e.g. (1, 0.5, 0) gives 255<<16 |
        // 127<<8 | 0.
        int key = ((int)(c.r * 255) << 16) | ((int)(c.g * 255) << 8) | (int)(c.b * 255);
        // A cached material that has been destroyed fails the Unity check and is rebuilt.
        if (tapeMats.TryGetValue(key, out var m) && m) return m;
        m = NewMat("WE tape");
        m.DisableKeyword("_NORMALMAP");
        m.color = c;
        m.SetFloat("_Glossiness", 0.35f);
        tapeMats[key] = m;
        return m;
    }

    /// <summary>Cylindre de 20 segments, axe Y, rayon 1, de -0,5 à +0,5, normales vers l'extérieur.</summary>
    static Mesh Ring()
    {
        if (ringMesh) return ringMesh;
        const int seg = 20;
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var tri = new List<int>();
        // seg+1 columns are built, so the last column repeats the first at angle 2π and the seam
        // has its own vertices; even indices are top vertices, odd ones bottom.
        for (int i = 0; i <= seg; i++)
        {
            float a = i * Mathf.PI * 2f / seg;
            var nn = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            v.Add(nn + Vector3.up * 0.5f); n.Add(nn);
            v.Add(nn - Vector3.up * 0.5f); n.Add(nn);
        }
        for (int i = 0; i < seg; i++)
        {
            int j = i * 2;
            // Each column pair i, i+1 adds two triangles forming one quad of the side wall.
            tri.AddRange(new[] { j, j + 2, j + 1, j + 1, j + 2, j + 3 });
        }
        ringMesh = new Mesh { name = "WE tape ring" };
        ringMesh.SetVertices(v);
        ringMesh.SetNormals(n);
        ringMesh.SetTriangles(tri, 0);
        ringMesh.RecalculateBounds();
        return ringMesh;
    }

    public static WESkin Of(WESkeleton b)
    {
        WESkin s;
        // Returns null for a missing skeleton, one with no skin, or a destroyed skin.
        return b && byBody.TryGetValue(b, out s) && s ? s : null;
    }
    public static Dictionary<WESkeleton, WESkin>.ValueCollection All { get { return byBody.Values; } }

    public SkinnedMeshRenderer[] Smrs { get { return smrs; } }
    public bool SeenNow
    {
        get
        {
            // A skin with no renderer array yet counts as visible.
            if (smrs == null) return true;
            bool any = false;
            foreach (var s in smrs)
            {
                if (!s) continue; any = true;
                if (s.isVisible) return true;
            }
            return !any;                          // tout détruit : on laisse le nettoyage passer
        }
    }

    /// <summary>Blessure sur le corps : tache enfant de l'os de la partie touchée.</summary>
    public void AddWound(Transform part, Vector3 point, Vector3 normal)
    {
        // A skin holds at most 10 wounds; further hits are ignored.
        if (wounds.Count >= 10 || !part) return;
        Transform bone;
        if (!partBone.TryGetValue(part, out bone) || !bone) return;
        // The spot sits 3.5 cm out along the normal with a random size of 4.5 to 6.5 cm, and it is
        // parented to the bone so it follows the limb.
        var t = WEBlood.Spot(point + normal.normalized * 0.035f, normal.normalized, UnityEngine.Random.Range(0.045f, 0.065f), false, bone);
        wounds.Add(t); woundBorn.Add(Time.time); woundScale.Add(t.localScale);
        var rend = t.GetComponent<MeshRenderer>();
        woundRends.Add(rend);
        // Wound renderers stay off while mode is 0.
        if (rend) rend.forceRenderingOff = (mode == 0);
    }

    void Bleed()
    {
        for (int i = 0; i < wounds.Count; i++)
            if (wounds[i]) wounds[i].localScale = woundScale[i] * Mathf.Lerp(1f, 2f, (Time.time - woundBorn[i]) / 25f);
        var pelvis = body && body.Pelvis ? body.Pelvis.transform : null;
        // Wound growth above also runs in mode 0; the pool only runs outside it.
        if (!pelvis || mode == 0) return;
        if (!brain.Alive)
        {
            // poolTried is set only once the rest condition holds, so the check repeats on each
            // call until the body settles.
            if (!pool && !poolTried && body.Pelvis.Body)
            {
                // The pool spreads under a body that has come to rest (under 0.2 m/s).
                if (body.PelvisVelocity.sqrMagnitude < 0.04f) { poolTried = true; pool = WEBlood.Ground(pelvis.position, 0.3f, true); poolBorn = Time.time; }
            }
            // The pool radius follows a square-root curve from 0.3 to 1.45 over 45 s, e.g. at
            // 11.25 s sqrt(0.25)=0.5 gives 0.875; depth is 85% of width, and the name check limits
            // scaling to a real pool object.
            if (pool && pool.name == "WE blood pool") { float r = Mathf.Lerp(0.3f, 1.45f, Mathf.Sqrt(Mathf.Clamp01((Time.time - poolBorn) / 45f))); pool.localScale = new Vector3(r, 1, r * 0.85f); }
        }
    }

    // ---------- mise en place du squelette ----------

    public static WESkin Create(WEBrain b)
    {
        // Shared assets must load first, or no skin is made.
        if (!Load()) return null;
        GameObject go = null;
        try
        {
            var body = b.Body;
            var bone = body ? body.Body : null;
            if (!bone || !bone.Pelvis || !bone.Chest || !bone.Head) return null;
            // Both sides, 0 and 1, of every limb chain must exist.
            for (int s = 0; s < 2; s++)
                if (!bone.UpperArms[s] || !bone.Forearms[s] || !bone.Hands[s]
                    || !bone.Thighs[s] || !bone.Shins[s] || !bone.Feet[s]) return null;

            go = UnityEngine.Object.Instantiate(prefab);
            go.name = "DordaLin skin";
            var skin = go.AddComponent<WESkin>();
            if (!skin.Setup(b, bone)) { UnityEngine.Object.Destroy(go); return null; }
            return skin;
        }
        catch (Exception e) { Debug.LogException(e); if (go) UnityEngine.Object.Destroy(go); return null; }
    }

    public WEBrain Brain { get { return brain; } }
    public Transform Bone(string n)
    {
        Transform t;
        // Returns null when the bone map is not built yet or the name is unknown.
        return Bones != null && Bones.TryGetValue(n, out t) ? t : null;
    }

    /// <summary>Remise en place des os après toutes les animations de la frame.</summary>
    public static event Action<WESkin> Posed;
    public static event Action<WESkin> PreDrive;
    static void Aim(Transform bone, Transform child, Vector3 dir)
    {
        // Rotates the bone in world space so that the direction to its child points along dir;
        // near-zero vectors leave the rotation unchanged.
        var have = child.position - bone.position;
        if (have.sqrMagnitude < 1e-8f || dir.sqrMagnitude < 1e-8f) return;
        bone.rotation = Quaternion.FromToRotation(have.normalized, dir.normalized) * bone.rotation;
    }
}
