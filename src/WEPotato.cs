using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mode « pomme de terre » : allège le rendu quand on veut un jeu plus léger.
/// Les décors purement décoratifs (Near) ne sont rendus que près de la caméra,
/// et les soldats lointains reçoivent un maillage simplifié.
/// 
/// C'est un réglage par appareil (PlayerPrefs) sur mobile ; sur PC, seule la
/// commande -wepotato l'active. Si l'appareil n'a jamais rien choisi, le premier
/// démarrage choisit selon le palier de performance détecté.
/// </summary>
public class WEPotato : MonoBehaviour {
  /// <summary>
  /// -1 means not yet computed. Each value is filled in once per run and then read back as 0 or 1.
  /// </summary>
  static int forced = -1, cached = -1;

  /// <summary>
  /// The command line is read only once and only off mobile, so -wepotato has no effect on a phone.
  /// </summary>
  public static bool Forced { get { if (forced < 0) forced = !Application.isMobilePlatform && Array.IndexOf(Environment.GetCommandLineArgs(), "-wepotato") >= 0 ? 1 : 0; return forced == 1; } }
  public static bool On {
    get {
      if (Application.isBatchMode) return false;
      if (!Application.isMobilePlatform) return Forced;   // PC : option seule
      // Mobile : choix par appareil. Premier démarrage : l'appareil n'a jamais
      // rien choisi, on choisit selon le palier détecté
      if (cached < 0) {
        int v = PlayerPrefs.GetInt("we.potato", -1);
        if (v < 0) {
          // If WEPerfMode throws, the defaults (tier 3, API 0) give standard quality.
          int det = 3, api = 0; try { det = WEPerfMode.Detected; api = WEPerfMode.AndroidApi(); } catch {}
          // Palier 0, ou palier 1 sous une API Android de 1 à 33 : version légère ; sinon qualité standard
          v = det > 0 && (api <= 0 || api >= 34 || det > 1) ? 0 : 1;
          Debug.Log("[WE] performance : version légère auto " + (v == 1 ? "ON" : "OFF") + " (palier " + det + ", API " + api + ")");
        }
        // The automatic choice is only cached in memory. It is never written to PlayerPrefs, so it
        // is worked out again on every launch until the setter stores a choice.
        cached = v;
      }
      return cached == 1;
    }
    // The early return needs both an unchanged value and an existing key, so the first explicit
    // choice is always saved. Setting next to 0 makes Update apply the change on the next frame.
    set { if (!Application.isMobilePlatform) return; int v = value ? 1 : 0; if (v == cached && PlayerPrefs.HasKey("we.potato")) return; cached = v; PlayerPrefs.SetInt("we.potato", v); PlayerPrefs.Save(); Debug.Log("[WE] performance : POTATO " + (value ? "ON" : "OFF")); try { WEPerfMode.Reapply(); } catch {} if (inst) inst.next = 0; }
  }

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Boot() {
    if (Application.isBatchMode || inst) return;
    // On PC without -wepotato no component is created, so Near renderers are never hidden.
    if (!Application.isMobilePlatform && !Forced) return;
    var go = new GameObject("DordaLin potato");
    DontDestroyOnLoad(go);
    inst = go.AddComponent<WEPotato>();
    Debug.Log("[WE] performance : POTATO " + (On ? "ON" : "OFF") + (Forced ? " (-wepotato)" : ""));
  }

  /// <summary>Noms des groupes de décor purement décoratifs, rendus seulement à
  /// proximité de la caméra en mode pomme de terre.</summary>
  public static readonly HashSet<string> NearNames = new HashSet<string> { "WE trees extra", "WE debris", "WE country decor" };
  public static readonly List<MeshRenderer> Near = new List<MeshRenderer>();
  const float NearDist = 35f;
  static WEPotato inst;
  float next;
  bool wasOn;

  void Awake() { useGUILayout = false; }

  void Update() {
    // Runs at most four times a second. Unscaled time keeps it running while the game time is
    // paused.
    float now = Time.unscaledTime; if (now < next) return; next = now + 0.25f;
    bool on = On;
    Camera cam = Camera.main;
    Vector3 eye = cam ? cam.transform.position : Vector3.zero;
    // Objets purement décoratifs : rendus seulement près de la caméra
    Near.RemoveAll(r => !r);
    if (on && cam) {
      // Compares squared distances: 35 m becomes 1225.
      float d2 = NearDist * NearDist;
      foreach (var r in Near) { bool vis = r.bounds.SqrDistance(eye) < d2; if (r.enabled != vis) r.enabled = vis; }
    }
    else if (wasOn || !on) { foreach (var r in Near) if (!r.enabled) r.enabled = true; }
    if (on && cam) Soldiers(eye);
    else if (wasOn) RestoreAll();
    wasOn = on;
  }

  // --- Soldats lointains : maillage simplifié au-delà de FarIn, maillage complet
  // de retour en deçà de FarOut. Hystérésis 28 m entrée / 22 sortie pour ne pas
  // scintiller à la frontière
  static readonly Dictionary<Mesh, Mesh> lodOf = new Dictionary<Mesh, Mesh>();
  static readonly Dictionary<Mesh, Mesh> origOf = new Dictionary<Mesh, Mesh>();
  static readonly List<SkinnedMeshRenderer> swapped = new List<SkinnedMeshRenderer>();
  const float FarIn = 28f, FarOut = 22f;
  static float nextClean;

  void Soldiers(Vector3 eye) {
    // Only building a new simplified mesh uses the budget. Reusing a cached one, or a cached null,
    // is free.
    int budget = 1;   // une simplification par passage, quel que soit le nombre de soldats
    if (Time.unscaledTime > nextClean) { nextClean = Time.unscaledTime + 10f; Clean(); }
    DordaLin.WEBrain me = null; try { me = WENet.MySoldier; } catch {}   // ma vue
    DordaLin.WEBrain fp = null; try { fp = WEKinView.Brain; } catch {}   // le soldat suivi par la vue
    foreach (var w in WESkin.All) {
      if (!w || w.Smrs == null) continue;
      var b = w.Brain;
      // On ne touche ni au soldat dont on est la vue, ni au soldat suivi, ni aux morts.
      if (b && (b == me || b == fp)) continue;
      if (b && !b.Alive) continue;
      foreach (var smr in w.Smrs) {
        if (!smr || !smr.gameObject.activeInHierarchy) continue;
        Mesh cur = smr.sharedMesh;
        if (!cur) continue;
        // origOf is keyed by simplified meshes, so a hit means this renderer already shows one.
        Mesh orig; bool isLod = origOf.TryGetValue(cur, out orig); if (!isLod) orig = cur;
        // Distance to the bounds surface, which is zero when the eye is inside them.
        float d = Mathf.Sqrt(smr.bounds.SqrDistance(eye));
        // Between 22 and 28 m the renderer keeps whatever mesh it has.
        if (!isLod && d > FarIn) {
          Mesh lod;
          // A null result is cached too, so a mesh that cannot be simplified is never retried.
          if (!lodOf.TryGetValue(orig, out lod)) { if (budget <= 0) continue; budget--; lod = Lod(orig); lodOf[orig] = lod; if (lod) origOf[lod] = orig; }   // null = garde l'original
          // Bone2 limits skinning to two bones per vertex.
          if (lod) { smr.sharedMesh = lod; smr.quality = SkinQuality.Bone2; swapped.Add(smr); }
        }
        else if (isLod && d < FarOut) { smr.sharedMesh = orig; smr.quality = SkinQuality.Auto; }
      }
    }
    // Keeps only renderers still showing a simplified mesh.
    swapped.RemoveAll(r => !r || !origOf.ContainsKey(r.sharedMesh));   // détruits, ou revenus à l'original
  }
  /// <summary>Détruit les maillages simplifiés dont l'original n'existe plus, et
  /// oublie les liens vers des maillages détruits.</summary>
  static void Clean() {
    var dead = new List<Mesh>();
    foreach (var kv in lodOf) if (!kv.Key) dead.Add(kv.Key);
    // A simplified mesh is destroyed only once its original is gone. Its reverse link goes with
    // it.
    foreach (var orig in dead) { Mesh lod = lodOf[orig]; lodOf.Remove(orig); if (lod) { origOf.Remove(lod); Destroy(lod); } }
    List<Mesh> stale = new List<Mesh>();
    foreach (var kv in origOf) if (!kv.Key || !kv.Value) stale.Add(kv.Key);
    foreach (var k in stale) origOf.Remove(k);
  }
  static void RestoreAll() {
    // Only renderers still showing a known simplified mesh with a live original are switched back.
    foreach (var r in swapped) { Mesh o; if (r && r.sharedMesh && origOf.TryGetValue(r.sharedMesh, out o) && o) { r.sharedMesh = o; r.quality = SkinQuality.Auto; } }
    swapped.Clear();
  }
  /// <summary>Simplifie le maillage d'un soldat par regroupement spatial de sommets
  /// (grille sur l'AABB, un seul sommet par case ; on conserve normales, tangentes, couleurs,
  /// UV, bind poses et attache d'os) puis on retire les triangles devenus nuls ou dupliqués.
  /// Retourne null si le résultat est sans intérêt (maillage illisible ou trop petit,
  /// données d'os incomplètes, gain faible) ou en cas d'erreur.</summary>
  public static Mesh Lod(Mesh src) {
    try {
      // Needs vertex data readable on the CPU, at least 1500 vertices and bind poses, which means
      // a skinned mesh.
      if (!src || !src.isReadable || src.vertexCount < 1500 || src.bindposes.Length == 0) return null;
      int n = src.vertexCount;
      var verts = src.vertices; var nrm = src.normals; var tan = src.tangents; var col = src.colors32;
      var uv = new List<Vector2>(n); src.GetUVs(0, uv);
      bool hasN = nrm != null && nrm.Length == n, hasT = tan != null && tan.Length == n, hasC = col != null && col.Length == n, hasUV = uv.Count == n;
      var bpv = src.GetBonesPerVertex(); var allBw = src.GetAllBoneWeights();
      if (bpv.Length != n) return null;
      // offset de chaque sommet dans la liste d'attaches d'os
      int[] offset = new int[n]; { int o = 0; for (int i = 0; i < n; i++) { offset[i] = o; o += bpv[i]; } }

      // Grille de regroupement : 30 divisions sur la plus grande dimension,
      // coordonnées sur 10 bits avec clamp.
      var bb = src.bounds;
      float size = Mathf.Max(bb.size.x, Mathf.Max(bb.size.y, bb.size.z));
      if (size <= 0f) return null;
      // For example, a largest side of 1.8 m gives 6 cm cells and indices 0 to 30.
      float cell = size / 30f;
      int[] remap = new int[n];
      var map = new Dictionary<long, int>(n / 2);          // clé spatiale+normale → index du représentant
      var repIdx = new List<int>(n / 2);                   // index source des représentants
      for (int i = 0; i < n; i++) {
        Vector3 q = verts[i] - bb.min;
        long cx = Mathf.Clamp(Mathf.FloorToInt(q.x / cell), 0, 1023), cy = Mathf.Clamp(Mathf.FloorToInt(q.y / cell), 0, 1023), cz = Mathf.Clamp(Mathf.FloorToInt(q.z / cell), 0, 1023);
        // UV dans la clé : les sommets voisins dont les UV diffèrent ne sont pas regroupés
        long uq = hasUV ? (long)Mathf.FloorToInt(uv[i].x * 8f) & 15 : 0, vq = hasUV ? (long)Mathf.FloorToInt(uv[i].y * 8f) & 15 : 0;
        // Signes des normales dans la clé : deux faces proches mais opposées ne sont pas fusionnées.
        long ws = hasN ? (nrm[i].x >= 0 ? 1 : 0) | (nrm[i].y >= 0 ? 2 : 0) | (nrm[i].z >= 0 ? 4 : 0) : 0;
        // Bits 0 to 29 hold the cell, 30 to 37 hold the UV and 38 to 40 hold the normal signs, so
        // the fields never overlap.
        long key = cx | (cy << 10) | (cz << 20) | (uq << 30) | (vq << 34) | (ws << 38);   // 38+3=41 bits
        int slot;
        // The first vertex to reach a key represents it. Its attributes are copied, not averaged.
        if (!map.TryGetValue(key, out slot)) { slot = repIdx.Count; map[key] = slot; repIdx.Add(i); }
        remap[i] = slot;
      }
      // For example, 4000 vertices must come down to 3200 or fewer.
      int m = repIdx.Count; if (m > n * 0.8f) return null;          // < 20 % de réduction de sommets : on garde l'original
      var nm = new Mesh() { name = src.name + " (potato)", indexFormat = m > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
      var nv = new Vector3[m]; var nn = hasN ? new Vector3[m] : null; var nt = hasT ? new Vector4[m] : null; var nc = hasC ? new Color32[m] : null;
      var nu = hasUV ? new List<Vector2>(m) : null;
      // Total count of bone attachments kept, used to size nbw.
      int newBw = 0; for (int s = 0; s < m; s++) newBw += bpv[repIdx[s]];
      var nbpv = new Unity.Collections.NativeArray<byte>(m, Unity.Collections.Allocator.Temp);
      var nbw = new Unity.Collections.NativeArray<BoneWeight1>(newBw, Unity.Collections.Allocator.Temp);
      try {
        int bi = 0;
        for (int s = 0; s < m; s++) {
          int src0 = repIdx[s]; nv[s] = verts[src0];
          if (hasN) nn[s] = nrm[src0]; if (hasT) nt[s] = tan[src0]; if (hasC) nc[s] = col[src0]; if (hasUV) nu.Add(uv[src0]);
          int k = bpv[src0]; nbpv[s] = (byte)k;
          for (int j = 0; j < k; j++) nbw[bi + j] = allBw[offset[src0] + j];
          bi += k;
        }
        nm.vertices = nv; if (hasN) nm.normals = nn; if (hasT) nm.tangents = nt; if (hasC) nm.colors32 = nc; if (hasUV) nm.SetUVs(0, nu);
        // Bind poses are copied unchanged, so the renderer's bones array still matches.
        nm.bindposes = src.bindposes; nm.SetBoneWeights(nbpv, nbw);
      } finally { nbpv.Dispose(); nbw.Dispose(); }

      // Triangles : on remappe, on retire ceux devenus nuls et les doublons (même ensemble
      // de sommets, quel que soit le point de départ — sans ça deux faces identiques z-fightent).
      int origTris = 0, keptTris = 0;
      nm.subMeshCount = src.subMeshCount;
      var seen = new HashSet<long>();
      for (int sub = 0; sub < src.subMeshCount; sub++) {
        var t = src.GetTriangles(sub); origTris += t.Length / 3;
        var kept = new List<int>(t.Length / 2); seen.Clear();
        for (int i = 0; i + 2 < t.Length; i += 3) {
          int a = remap[t[i]], b = remap[t[i + 1]], c = remap[t[i + 2]];
          if (a == b || b == c || a == c) continue;
          int mn = Mathf.Min(a, Mathf.Min(b, c));
          // The triangle is rotated so its smallest index comes first, with the winding kept:
          // (5,2,9) becomes (2,9,5). Reversed triangles get a different key.
          int p1 = mn == a ? a : mn == b ? b : c, p2 = mn == a ? b : mn == b ? c : a, p3 = mn == a ? c : mn == b ? a : b;
          // 21 bits allow indices up to 2,097,151.
          long key = ((long)p1 << 42) | ((long)p2 << 21) | p3;   // 3 × 21 bits
          // seen is cleared for each submesh, so duplicates in different submeshes are all kept.
          if (!seen.Add(key)) continue;
          kept.Add(a); kept.Add(b); kept.Add(c);
        }
        keptTris += kept.Count / 3;
        // Bounds are not recomputed here. They are copied from the source below.
        nm.SetTriangles(kept, sub, false);
      }
      nm.bounds = src.bounds;
      // For example, 10000 triangles must come down to 8500 or fewer.
      if (keptTris > origTris * 0.85f) { UnityEngine.Object.Destroy(nm); return null; }   // < 15 % de gagné sur les triangles
      // Trace du bilan
      Debug.Log("[WE] POTATO : soldat allégé " + src.name + " : " + origTris + " -> " + keptTris + " triangles, " + n + " -> " + m + " sommets");
      return nm;
    } catch (Exception e) { Debug.LogWarning("[WE] POTATO : simplification impossible (" + (src ? src.name : "?") + ") : " + e.Message); return null; }
  }
}
