/*
 * Lays out the Marnivka trench lines, village-edge trenches, house cellars and dugouts around
 * points, and loads 3D scan models listed in a Resources manifest. Trench layouts are built as
 * lists of Vector4 segments (x0, y0, x1, y1) plus a set of dead-end tip points, then handed to
 * DugGraph or KitGraph, or, when MarniDug is set, fixed grid lists go to ZigNet instead.
 * MarniVillage digs its edge trenches and cellars, then calls MarniPointDugouts. MegaLoad fills
 * megaAll and megaCat once; MegaPick reads megaCat, so MegaLoad must run first, and it draws
 * through MegaTpl, which caches a hidden template per model and a material per texture via
 * MegaMat.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UObject = UnityEngine.Object;

public static partial class WETrenchField {
  // ------------------------------------------------- Marnivka

  static void MarniTrenches(float F0, float F1, float S0, float S1, System.Random rng) {
    // Stops only when the kit is not ready and MarniDug is off; the MarniDug path proceeds without
    // the kit.
    if (!KitReady() && !MarniDug) {
      Debug.LogWarning("[WE] Marnivka : pack de tranchées absent");
      return;
    }
    baseUV0 = Vector2.zero;
    baseUV1 = new Vector2(D, 0);

    // On side 1 the trunk y values are mirrored by sign.
    var rootsL = new float[] { -132f, -88f, -44f, 0f, 44f, 88f, 132f };
    var trunks = new float[] { -110f, -22f, 66f };
    if (MarniDug) {
      var glF = new List<float>();
      // The 128.1 and 126.1 bounds let float steps still reach the last value: 17 lines from -128
      // to 128, and 7 from -126 to 126.
      for (float p = -128f; p <= 128.1f; p += 16f) glF.Add(p);
      var glS = new List<float>();
      for (float p = -126f; p <= 126.1f; p += 42f) glS.Add(p);
      ZigNet(F0, F1, S0, S1, glF, glS, new float[] { -104f, -40f, 24f, 88f },
             new float[] { -72f, 72f }, false, true, 9400, MapScene);
    } else {
    for (int side = 0; side < 2; side++) {
      // Side 0 uses F0/S0 with dir +1, and side 1 uses F1/S1 with dir -1, so every offset below
      // points the mirrored way.
      float dir = side == 0 ? 1f : -1f;
      float front = side == 0 ? F0 : F1;
      float support = side == 0 ? S0 : S1;
      var pts = new List<Vector4>();
      var chaos = new HashSet<Vector2>();

      // profondeurs qui serpentent
      System.Func<int, float> df = k => front - dir * ((k + side) % 2 == 1 ? 9f : 0f);
      // Example on side 0: df gives front at k=0 and front-9 at k=1, while ds gives support+8 at
      // k=0 and support at k=1, so the two lines serpentine out of phase.
      System.Func<int, float> ds = k => support + dir * ((k + side) % 2 == 0 ? 8f : 0f);

      for (int k = 0; k < rootsL.Length - 1; k++) {
        pts.Add(new Vector4(df(k), rootsL[k], df(k), rootsL[k + 1]));
        // The support line is trimmed by 6 at its outer ends only: the first segment starts at
        // -126 and the last ends at 126.
        pts.Add(new Vector4(ds(k), rootsL[k] + 6 * (k == 0 ? 1 : 0), ds(k), rootsL[k + 1] - 6 * (k == rootsL.Length - 2 ? 1 : 0)));
        // A jog at y = rootsL[k+1] joins depth k to depth k+1 and keeps each line connected; the
        // last segment has no successor.
        if (k < rootsL.Length - 2) {
          pts.Add(new Vector4(df(k), rootsL[k + 1], df(k + 1), rootsL[k + 1]));
          pts.Add(new Vector4(ds(k), rootsL[k + 1], ds(k + 1), rootsL[k + 1]));
        }
      }
      foreach (var u in trunks) {
        var y = u * (side == 0 ? 1 : -1);
        int k = 0;
        while (k < rootsL.Length - 2 && y > rootsL[k + 1]) k++;
        pts.Add(new Vector4(support - dir * 16f, y, df(k), y));
      }
      for (int k = 0; k < rootsL.Length - 1; k++) {
        // Midpoint of segment k shifted by ±9 on parity, e.g. k=0 gives -110+9 = -101.
        var y = (rootsL[k] + rootsL[k + 1]) * .5f + ((k & 1) == 0 ? 9f : -9f);
        bool trunk = false;
        // Side 0: trunk -110 is 9 from -101, so y moves by -18 to -119; it then passes the check
        // below, since -124 < -119 < -96.
        foreach (var t in trunks) if (Mathf.Abs(t * (side == 0 ? 1 : -1) - y) < 10f) trunk = true;
        if (trunk) y += 18f * ((k & 1) == 0 ? -1f : 1f);
        // Stubs within 8 of a segment end are dropped.
        if (y <= rootsL[k] + 8 || y >= rootsL[k + 1] - 8) continue;
        // Each stub is 9 long and its free tip goes into chaos; support stubs are added only on
        // odd k.
        var a = new Vector2(df(k) - dir * 9f, y);
        pts.Add(new Vector4(df(k), y, a.x, a.y)); chaos.Add(a);
        if ((k & 1) == 1) { var b = new Vector2(ds(k) + dir * 9f, y); pts.Add(new Vector4(ds(k), y, b.x, b.y)); chaos.Add(b); }
      }
      if (MarniDug)
        DugGraph(pts, chaos, 9400 + side, side == 0 ? "UA" : "RU");
      else
        KitGraph(pts, chaos, 9400 + side, side == 0 ? "UA" : "RU");
    }   // for side
    }
  }

  static void MarniPointDugouts(System.Random rng) {
    float x0 = .3f * D, x1 = .7f * D;
    var pts = new[] {
      new Vector2(Mathf.Lerp(x0, x1, .22f), -34f), new Vector2(.5f * D, 0),
      new Vector2(Mathf.Lerp(x0, x1, .78f), 32f), new Vector2(Mathf.Lerp(x0, x1, Wall), -135f),
      new Vector2(Mathf.Lerp(x0, x1, .55f), 135f),
    };
    int n = 0;
    foreach (var p in pts) {
      int put = 0;
      // Up to 12 tries per point, stopping once 3 dugouts are placed; each try takes one of the
      // first four Cards, a radius from 10 to 24 and a random angle.
      for (int a = 0; a < 12 && put < 3; a++) {
        var c = Cards[rng.Next(4)];
        float r = 10f + (float)rng.NextDouble() * 14f;
        float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
        var q = p + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
        if (KitDugoutAt(q, c, rng, true)) put++;
      }
      n += put;
    }
    Debug.Log("[WE] Marnivka : " + n + " abris creusés autour des points");
  }

  // --- village nord/sud + cave derrière chaque maison ---
  static void MarniVillage(List<Vector3> row, float mid, float rmax, System.Random rng) {
    // tranchées en bordure du village
    villageEdge = 5f + 2f * rmax + 6f;
    for (int s = -1; s <= 1; s += 2) {
      float wire = s * villageEdge;
      // A 60-long line centred on mid at ±villageEdge, with two 9-long outward stubs at offsets
      // -19 and 17 whose tips are dead ends.
      var tree = new List<Vector4> { new Vector4(mid - 30, wire, mid + 30, wire) };
      var ch2 = new HashSet<Vector2>();
      foreach (var o in new float[] { -19f, 17f }) {
        var p = new Vector2(mid + o, wire + s * 9f);
        tree.Add(new Vector4(mid + o, wire, p.x, p.y)); ch2.Add(p);
      }
      if (MarniDug)
        DugGraph(tree, ch2, 9500 + s, "village");
      else
        KitGraph(tree, ch2, 9500 + s, "village");
    }

    // chaque maison : une cave derrière
    int nc = 0;
    // Enumerates a copy, so the loop sees housePads as it was at the start.
    foreach (var h in new List<Vector3>(housePads)) {
      if (townPads.Contains(h)) continue;
      var house = new Vector2(h.x, h.y);
      Vector2 away;
      // Houses near mid in x (within 9 + radius) and beyond 40 in |y| get their cellar pushed
      // along x away from mid; all others along y away from 0. Example: h = (mid+5, 60, 4) gives 5
      // < 13 and 60 > 40, so away = (1, 0).
      bool neSide = Mathf.Abs(h.x - mid) < (7f + h.z + 2f) && Mathf.Abs(h.y) > 40f;
      if (neSide) away = new Vector2(Mathf.Sign(h.x - mid + 0.001f), 0);
      else away = new Vector2(0, Mathf.Sign(h.y + 0.001f));
      if (MarniCellar(house, h.z, away, rng)) nc++;
    }
    Debug.Log("[WE] Marnivka : " + nc + " caves derrière les maisons");
    MarniPointDugouts(rng);
  }

  // Cave d'une maison : derrière elle, essayée sur trois décalages latéraux.
  static bool MarniCellar(Vector2 house, float r, Vector2 away, System.Random rng) {
    away = Snap(away);
    // Tries the spot r + 3.4 behind the centre, then shifted 3 either way along the perpendicular,
    // returning on the first success.
    var pl = new Vector2(-away.y, away.x);
    foreach (float dl in new[] { 0f, 3f, -3f })
      if (KitDugoutAt(house + away * (r + 3.4f) + pl * dl, away, rng, false))
        return true;
    return false;
  }

  // ------------------------------------------------------------ OBJETS 3D

  // Lecture du manifest "Name|Cat|Sx Sy Sz|Ground|...|Tex".
  static bool MegaLoad() {
    // Caches even an empty result, so later calls return false without reloading.
    if (megaAll != null) return megaAll.Count > 0;
    megaAll = new Dictionary<string, MegaA>();
    megaCat = new Dictionary<string, List<MegaA>>();
    TextAsset txt = null;
    try { txt = Resources.Load<TextAsset>(MegaDir + "manifest"); } catch {}
    if (!txt) { Debug.Log("[WE] Megascans : pack absent (version sans packs privés)"); return false; }
    var inv = CultureInfo.InvariantCulture;
    foreach (var line in txt.text.Split('\n')) {
      var l = line.Trim();
      if (l.Length == 0 || l.StartsWith("#")) continue;
      var f = l.Split('|');
      // Fields need at least six entries; field 4 is not read and Tex comes from field 5.
      if (f.Length < 6) continue;
      var sz = f[2].Trim().Split(' ');
      // Sizes are parsed with the invariant culture, so a dot decimal parses on any locale; a
      // double space yields an empty entry and the line is skipped.
      if (sz.Length < 3 || !float.TryParse(sz[0], NumberStyles.Float, inv, out var sx)
          || !float.TryParse(sz[1], NumberStyles.Float, inv, out var sy)
          || !float.TryParse(sz[2], NumberStyles.Float, inv, out var sz0)) continue;
      // An unparsable ground value leaves 0.
      float.TryParse(f[3].Trim(), NumberStyles.Float, inv, out var gr);
      var m = new MegaA { Name = f[0].Trim(), Cat = f[1].Trim(), Size = new Vector3(sx, sy, sz0), Ground = gr, Tex = f[5].Trim() };
      // A duplicate name replaces the earlier entry in megaAll, yet both stay in their category
      // list.
      megaAll[m.Name] = m;
      if (!megaCat.TryGetValue(m.Cat, out var lst)) megaCat[m.Cat] = lst = new List<MegaA>();
      lst.Add(m);
    }
    Debug.Log("[WE] Megascans : " + megaAll.Count + " modèles, " + megaCat.Count + " catégories");
    return megaAll.Count > 0;
  }
  // Material Standard : albedo + normal + mask (metallic/gloss et occlusion).
  static Material MegaMat(string tex) {
    if (megaMats.TryGetValue(tex, out var m)) return m;
    m = new Material(Shader.Find("Standard")) { name = "mega_" + tex };
    var albedo = Resources.Load<Texture2D>(MegaDir + tex + "_albedo");
    var normal = Resources.Load<Texture2D>(MegaDir + tex + "_normal");
    var mask = Resources.Load<Texture2D>(MegaDir + tex + "_mask");
    if (albedo) m.mainTexture = albedo;
    if (normal) { m.SetTexture("_BumpMap", normal); m.EnableKeyword("_NORMALMAP"); }
    // The mask feeds both the metallic/gloss and occlusion slots; without it a fixed low gloss,
    // non-metallic look is used.
    if (mask) {
      m.SetTexture("_MetallicGlossMap", mask); m.EnableKeyword("_METALLICGLOSSMAP");
      m.SetFloat("_GlossMapScale", 0.85f);
      m.SetTexture("_OcclusionMap", mask); m.SetFloat("_OcclusionStrength", 0.8f);
    } else { m.SetFloat("_Glossiness", 0.2f); m.SetFloat("_Metallic", 0f); }
    megaMats[tex] = m;
    return m;
  }
  // Gabarit caché d'un modèle : LOD1 sur mobile (ou en léger), mesh ramené
  // dans le repère de la racine, et sens de la face (+z / -z) mesuré.
  static GameObject MegaTpl(MegaA f, bool light) {
    // Tried caches failures too, so a model that failed returns null again without retrying.
    if (f.Tried) return f.Tpl;
    f.Tried = true;
    GameObject src = null;
    bool mobile = Application.isMobilePlatform;
    // LOD1 is preferred on mobile or when light is set, falling back to the full model.
    try { if (mobile | light) src = Resources.Load<GameObject>(MegaDir + f.Name + "_lod1"); } catch {}
    if (!src) { try { src = Resources.Load<GameObject>(MegaDir + f.Name); } catch {} }
    if (!src) return null;
    var mf = src.GetComponentInChildren<MeshFilter>(true);
    if (!mf || !mf.sharedMesh) return null;
    var mesh = mf.sharedMesh;
    // xf maps the mesh into the root's frame; it is baked into a copied mesh only when readable,
    // leaving the shared asset untouched, and normals are assigned only if their count matches.
    var xf = src.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
    if (!xf.isIdentity && mesh.isReadable) {
      mesh = UObject.Instantiate(mesh);
      var vs = mesh.vertices;
      var ns = mesh.normals;
      for (int i = 0; i < vs.Length; i++) vs[i] = xf.MultiplyPoint3x4(vs[i]);
      for (int i = 0; i < ns.Length; i++) ns[i] = xf.MultiplyVector(ns[i]).normalized;
      mesh.vertices = vs;
      if (ns.Length == vs.Length) mesh.normals = ns;
      mesh.RecalculateBounds();
      mesh.RecalculateTangents();
    }
    if (mesh.isReadable) {
      var vs = mesh.vertices;
      var tri = mesh.triangles;
      double sum = 0d;
      // Summing the z of the triangle cross products gives twice the signed area projected on the
      // xy plane, and its sign is taken as the facing; unreadable meshes leave FaceZ as it was.
      for (int i = 0; i + 2 < tri.Length; i += 3) {
        var c = Vector3.Cross(vs[tri[i + 1]] - vs[tri[i]], vs[tri[i + 2]] - vs[tri[i]]);
        sum += c.z;
      }
      f.FaceZ = sum >= 0d ? 1f : -1f;
      Debug.Log("[WE] Megascans " + f.Name + " : face " + (f.FaceZ > 0f ? "+z" : "-z"));
    }
    var g = new GameObject("tpl mega " + f.Name);
    // Kept inactive and hidden, and not saved with the scene.
    g.SetActive(false);
    g.hideFlags = HideFlags.HideAndDontSave;
    g.AddComponent<MeshFilter>().sharedMesh = mesh;
    // Falls back to the model name when Tex is empty.
    g.AddComponent<MeshRenderer>().sharedMaterial = MegaMat(string.IsNullOrEmpty(f.Tex) ? f.Name : f.Tex);
    f.Tpl = g;
    return g;
  }

  static MegaA MegaPick(System.Random rng, bool light, params string[] cats) {
    var pool = new List<MegaA>();
    foreach (var c in cats) if (megaCat.TryGetValue(c, out var l)) pool.AddRange(l);
    // At most 4 draws; a model without a template is removed so it is not redrawn, and null comes
    // back when the pool is empty or all draws fail.
    for (int i = 0; i < 4 && pool.Count > 0; i++) {
      int k = rng.Next(pool.Count);
      var f = pool[k];
      if (MegaTpl(f, light)) return f;   // manquant -> on en tire un autre
      pool.RemoveAt(k);
    }
    return null;
  }
}
