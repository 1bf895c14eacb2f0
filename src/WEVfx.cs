using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// Effets de tir et d'impact du pack copié dans Resources/WEVfx, chargés
/// dynamiquement à la première demande :
///  - le squib : particules + bruit propres à la surface touchée
///    (boue, bois, roche, béton, métal, verre, haie, eau, sable, tissu)
///  - le sang d'un impact sur un personnage
///  - le flash de la bouche, avec sa lumière
///  - les explosions, des grenades à l'artillerie
/// Si les fichiers sont absents (Ready), rien n'est joué et les anciens effets restent.
/// </summary>
public static class WEVfx
{
    const string Dir = "WEVfx/";

    /// <summary>Familles de revêtement des squibs présentes dans le pack.</summary>
    public enum Surface { Dirt, Mud, Wood, Rock, Concrete, Metal, Glass, Hedge, Water, Sand, Fabric }

    static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// The pool is keyed by the prefab, so every path that loads the same prefab shares one queue.
    /// Only inactive instances are in it, because WEVfxLife enqueues an instance only after
    /// deactivating it.
    /// </summary>
    static readonly Dictionary<GameObject, Queue<GameObject>> idle = new Dictionary<GameObject, Queue<GameObject>>();
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    static Transform root;
    static bool missing;
    static int live;
    static readonly Queue<GameObject> marks = new Queue<GameObject>();
    static readonly List<Light> flashes = new List<Light>();
    static int flashNext;

    public static bool Ready {
        get {
            if (missing || Application.isBatchMode) return false;
            if (Load("Shots/Squibs/VFX_Squib_Dirt_01")) return true;
            // Once set, the flag is never cleared, so the dirt squib is probed only once per
            // session. Batch mode always reports not ready.
            missing = true; // une fois pour toutes
            Debug.Log("[WE] effets de tir : pack absent, anciens effets gardés");
            return false;
        }
    }

    static GameObject Load(string path)
    {
        // Null results are cached too, so a missing prefab reaches Resources.Load only once per
        // path.
        if (prefabs.TryGetValue(path, out GameObject g)) return g;
        g = Resources.Load<GameObject>(Dir + path);
        prefabs[path] = g;
        return g;
    }

    /// <summary>Plafond d'effets simultanés : une mission de masse doit rester
    /// vue sur un laptop. Trop d'effets, on les laisse sans ajouter de nouveaux.</summary>
    static int Budget
    {
        get
        {
            // Le plafond suit le mode : confortable sur un PC, serré
            // en Réduit, bas en Minimal.
            int b = 2; try { b = WEPerfMode.Level; } catch { }
            // Level 0 gives 10, level 1 gives 18, and anything higher gives 28. If WEPerfMode
            // throws, level 2 is assumed (28), and FxBudget may then adjust the result.
            int n = b <= 0 ? 10 : b == 1 ? 18 : 28;
            try { n = WEPerfMode.FxBudget(n); } catch { }
            return n;
        }
    }

    /// <summary>Lance un effet et rend son GameObject (null si coupé/absent).</summary>
    static GameObject Play(string path, Vector3 at, Quaternion rot, float scale,
                           float life, bool always = false)
    {
        GameObject prefab = Load(path);
        if (!prefab) return null;
        // Effects with always set skip this cap but still add to live, so they can fill the budget
        // and block the ordinary effects that follow.
        if (live >= Budget && !always) return null;

        // Kept across scene loads so that pooled instances, which the queues still reference, are
        // not destroyed with the scene.
        if (!root) { GameObject r = new GameObject("WE vfx"); Object.DontDestroyOnLoad(r); root = r.transform; }
        // Pool par effet : instancier un prefab d'explosion à chaque tir tuait le CPU.
        if (!idle.TryGetValue(prefab, out Queue<GameObject> pool)) { pool = new Queue<GameObject>(); idle[prefab] = pool; }
        GameObject g = null;
        while (pool.Count > 0 && !g) g = pool.Dequeue();
        if (!g)
        {
            g = Object.Instantiate(prefab, root);
            g.AddComponent<WEVfxLife>();
            // Les particules suivent la mise à l'échelle de l'objet.
            foreach (ParticleSystem ps2 in g.GetComponentsInChildren<ParticleSystem>(true))
            { var m = ps2.main; m.scalingMode = ParticleSystemScalingMode.Hierarchy; }
            // Pas d'ombres d'effets : le pack standard en projette.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
            // Les shaders de distorsion ou non supportés sont coupés.
            foreach (ParticleSystemRenderer pr in g.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material m = pr.sharedMaterial;
                if (m && m.shader && (m.shader.name.Contains("Distortion") || m.name.Contains("Distortion")
                    || !m.shader.isSupported))
                    pr.enabled = false;
                // Sur les squibs, les couches rendues en maillage sont supprimées.
                if (pr.renderMode == ParticleSystemRenderMode.Mesh && path.Contains("Squib"))
                    pr.enabled = false;
            }
        }
        g.transform.SetPositionAndRotation(at, rot);
        g.transform.localScale = Vector3.one * scale;
        g.SetActive(true);
        // Clear runs before Play so that particles left over from the instance's last use do not
        // appear at the new position.
        foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true)) ps.Clear(true);
        ParticleSystem own = g.GetComponent<ParticleSystem>();
        // A root system plays its children through Play(true). Otherwise each child is played on
        // its own with Play(false), so that no system is started twice.
        if (own) own.Play(true);
        else foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(false);

        WEVfxLife life2 = g.GetComponent<WEVfxLife>();
        life2.Until = Time.time + life;
        life2.Pool = pool;
        live++;
        return g;
    }

    /// <summary>
    /// Clamped at 0 so live never goes negative.
    /// </summary>
    internal static void Done() { live = Mathf.Max(0, live - 1); }

    /// <summary>Flash + fumée de la bouche. <paramref name="dir"/> = sens du tir,
    /// <paramref name="muzzle"/> = point de sortie.</summary>
    public static bool Muzzle(Vector3 muzzle, Vector3 dir, WEWeaponDef def)
    { return Muzzle(muzzle, dir, def, false); }
    /// <summary>Même flash, <paramref name="silenced"/> quand le porteur tire avec
    /// un silencieux monté : variante "Silenced", plus petite et sans lumière.</summary>
    public static bool Muzzle(Vector3 muzzle, Vector3 dir, WEWeaponDef def, bool silenced)
    {
        // LookRotation needs a non-zero direction, so a near-zero dir is rejected.
        if (!Ready || def == null || dir.sqrMagnitude < 0.000001f) return false;
        bool sup = def.Suppressed || silenced;
        // Le pack ne fournit pas de flash MP5/AK/SMG distinct : ceux-là partent de
        // "Rifle".
        string fam = "Rifle";
        if (def.Pistol) fam = "Handgun";
        else if (def.Sound == WEGunSound.Shotgun || (def.Id != null && def.Id.Contains("m890"))) fam = "Shotgun";
        else if (def.Class == WEWeaponClass.MachineGun) fam = "Rifle"; // PKM, M240B
        string path = "Shots/Muzzle Flash/Once/VFX_Muzzle_Flash_" + fam + (sup ? "_Silenced" : "");
        if (!Load(path)) return false;
        float s = fam == "Shotgun" ? 2.6f : fam == "Handgun" ? 1.6f : 2.2f;
        // The mass thresholds replace the family size. Example: a rifle with mass 0.008 gets 2.6,
        // then ×1.2 unsuppressed, giving 3.12.
        if (def.BulletMass > 0.012f) s = 3.2f;
        else if (def.BulletMass > 0.006f) s = 2.6f;
        if (sup) s *= 0.7f; else s *= 1.2f;
        Play(path, muzzle, Quaternion.LookRotation(dir), s, 1.2f, always: true);
        // Lumière de bouche seulement sans silencieux, juste devant le canon.
        if (!sup) MuzzleLight(muzzle + dir.normalized * 0.12f, fam == "Handgun" ? 0.7f : 1f);
        return true;
    }

    // Lumière de bouche : quatre lampes ponctuelles recyclées, allumées un
    // instant devant le canon, rien au-delà de 70 m de la caméra.
    static void MuzzleLight(Vector3 at, float k)
    {
        Camera cam = Camera.main;
        if (cam && (cam.transform.position - at).sqrMagnitude > 70f * 70f) return;
        if (!root) { GameObject r = new GameObject("WE vfx"); Object.DontDestroyOnLoad(r); root = r.transform; }
        if (flashes.Count < 4)
        {
            Light bl = new GameObject("WE muzzle light").AddComponent<Light>();
            bl.transform.SetParent(root, false);
            bl.type = LightType.Point; bl.color = new Color(1f, 0.72f, 0.38f);
            bl.shadows = LightShadows.None;
            bl.renderMode = LightRenderMode.ForcePixel;
            bl.gameObject.AddComponent<WEMuzzleLight>();
            flashes.Add(bl);
        }
        // Round-robin over at most four lights. The first four calls each add a light, so later
        // flashes reuse the oldest one.
        int i = flashNext++ % flashes.Count;
        Light l = flashes[i];
        if (!l) return;
        if (WEPerfLite.Mobile)
        {
            // Sur mobile : vertex en mode réduit, Auto jusqu'au tiers 2, par pixel au-delà.
            LightRenderMode want = WEPerfLite.Reduce ? LightRenderMode.ForceVertex
                                   : WEPerfLite.Tier <= 2 ? LightRenderMode.Auto : LightRenderMode.ForcePixel;
            // Assigned only when the mode differs.
            if (l.renderMode != want) l.renderMode = want;
        }
        l.transform.position = at; // devant le canon : jamais dans l'arme
        // A handgun uses k = 0.7, giving range 3.85 and intensity 2.24. The light stays on for
        // 0.05 s.
        l.range = 5.5f * k; l.intensity = 3.2f * k; l.enabled = true;
        l.GetComponent<WEMuzzleLight>().Until = Time.time + 0.05f;
    }

    /// <summary>Matière d'un squib : ce qui est touché détermine que la terre jaillit
    /// d'un sol, que des échardes partent d'un mur, l'éclat d'un bunker.</summary>
    public static Surface SurfaceOf(Collider c)
    {
        if (!c) return Surface.Dirt;
        // Un terrain est toujours du sol.
        if (c is TerrainCollider) return Surface.Dirt;
        // The first match wins, so the order of these tests matters. The material name is
        // appended, so it can match as well as the collider name. For example, "Sandbag_Wall" is
        // Fabric because "sandbag" is tested before "wall" and "sand". "Block wall" is Concrete
        // because Concrete is tested before Rock.
        string n = c.name.ToLowerInvariant();
        Renderer r = c.GetComponent<Renderer>();
        if (!r) r = c.GetComponentInParent<Renderer>();
        if (r && r.sharedMaterial) n += " " + r.sharedMaterial.name.ToLowerInvariant();
        if (n.Contains("water") || n.Contains("puddle")) return Surface.Water;
        if (n.Contains("glass") || n.Contains("window") || n.Contains("pane")) return Surface.Glass;
        if (n.Contains("grass") || n.Contains("hedge") || n.Contains("bush") || n.Contains("leaf") || n.Contains("leaves")) return Surface.Hedge;
        if (n.Contains("metal") || n.Contains("steel") || n.Contains("rust") || n.Contains("corrugat")
            || n.Contains("iron") || n.Contains("vehicle") || n.Contains("tent")) return Surface.Metal;
        if (n.Contains("sandbag") || n.Contains("bag")) return Surface.Fabric;
        if (n.Contains("wood") || n.Contains("plank") || n.Contains("fence") || n.Contains("door")
            || n.Contains("crate") || n.Contains("tree") || n.Contains("bark") || n.Contains("log") || n.Contains("stump") || n.Contains("branch")) return Surface.Wood;
        if (n.Contains("mud") || n.Contains("trench")) return Surface.Mud;
        if (n.Contains("sand")) return Surface.Sand;
        if (n.Contains("ground") || n.Contains("terrain") || n.Contains("earth")
            || n.Contains("dirt") || n.Contains("field") || n.Contains("country")
            || n.Contains("we ground")) return Surface.Dirt;
        if (n.Contains("concrete") || n.Contains("bunker") || n.Contains("panel") || n.Contains("city") || n.Contains("building") || n.Contains("block")) return Surface.Concrete;
        if (n.Contains("brick") || n.Contains("house") || n.Contains("village") || n.Contains("wall") || n.Contains("stone") || n.Contains("rock")) return Surface.Rock;
        return Surface.Dirt;
    }

    static string SquibOf(Surface s)
    {
        switch (s)
        {
            case Surface.Mud: return "Mud";
            case Surface.Wood: return "Wood";
            // Pierre, brique : l'effet pierre (échardes claires) du pack.
            case Surface.Rock: return "Rock";
            case Surface.Concrete: return "Concrete";
            case Surface.Metal: return "Metal";
            case Surface.Glass: return "Glass";
            case Surface.Hedge: return "Hedge";
            case Surface.Water: return "Water";
            case Surface.Sand: return "Sand";
            case Surface.Fabric: return "Fabric";
            default: return "Dirt";
        }
    }

    /// <summary>Squib complet au point d'impact : particules + bruit, et une
    /// poussée sur un corps rigide touché. <paramref name="sound"/> à false
    /// quand l'appelant joue déjà son WEGunSound.Impact (tir d'arme personnalisé).</summary>
    public static bool Impact(RaycastHit hit, Vector3 dir, bool sound)
    {
        if (!Ready || !hit.collider) return false;
        string coat = SquibOf(SurfaceOf(hit.collider));
        // A degenerate normal falls back to facing back along the shot. The 1 cm offset keeps the
        // effect out of the surface.
        Vector3 n = hit.normal.sqrMagnitude > 0.01f ? hit.normal : -dir;
        bool far = true;
        Camera cam = Camera.main;
        // With no camera, far stays true, so no particles are spawned. The sound and the push
        // still apply beyond 140 m, and the sound has its own 90 m cutoff.
        if (cam) far = (cam.transform.position - hit.point).sqrMagnitude > 140f * 140f;

        if (!far)
        {
            Play("Shots/Squibs/VFX_Squib_" + coat + "_01", hit.point + n * 0.01f,
                Quaternion.LookRotation(n), 0.8f, 3.2f);
            // Pas de décalcomanie ici : l'impact se lit aux particules et au son.
        }
        if (sound) Sound(coat, hit.point, 0.8f);
        if (hit.rigidbody && !hit.rigidbody.isKinematic)
            hit.rigidbody.AddForceAtPosition(dir.normalized * 4f, hit.point, ForceMode.Impulse);
        return true;
    }

    /// <summary>Pose la décalcomanie correspondant à la matière, sur le point d'impact.</summary>
    static void Mark(RaycastHit hit, Surface s, Vector3 n)
    {
        string mark = null;
        switch (s)
        {
            // Pierre, béton et métal partagent la trace d'éclat.
            case Surface.Rock: case Surface.Concrete: case Surface.Metal:
                mark = "Shots/Decals/Prefabs/VFX_Decal_Fake_Bullet_Concrete_01"; break;
            case Surface.Wood: mark = "Shots/Decals/Prefabs/VFX_Decal_Fake_Bullet_Wood_01"; break;
            case Surface.Fabric: mark = "Shots/Decals/Prefabs/VFX_Decal_Fake_Bullet_Fabric_01"; break;
            case Surface.Glass: mark = "Shots/Decals/Prefabs/VFX_Decal_Glass_01"; break;
            default: return; // pas de décalcomanie pour les autres surfaces
        }
        GameObject pf = Load(mark);
        if (!pf) return;
        if (!root) { GameObject r = new GameObject("WE vfx"); Object.DontDestroyOnLoad(r); root = r.transform; }
        // At the highest budget, 28 × 4 = 112 marks are kept, and the oldest is destroyed first.
        int cap = Budget * 4;
        GameObject d = null;
        if (marks.Count >= cap) { d = marks.Dequeue(); if (d) Object.Destroy(d); d = null; }
        d = Object.Instantiate(pf, root);
        float decalScale = Random.Range(0.85f, 1.2f);
        d.transform.localScale = pf.transform.localScale * decalScale;
        d.transform.SetPositionAndRotation(hit.point + n * 0.004f, Quaternion.LookRotation(-n) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
        // Suit l'objet s'il bouge : sans ça la marque reste en l'air à la place du mur.
        if (hit.collider && !hit.collider.gameObject.isStatic)
            d.transform.SetParent(hit.collider.transform, true);
        // Colliders are stripped so that the mark cannot take later raycast hits.
        foreach (Collider col in d.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
        marks.Enqueue(d);
    }

    /// <summary>Explosion complète d'un obus : flamme, fumée, poussière, souffle.
    /// <paramref name="scale"/> choisit la taille de l'effet. Rend
    /// false si le pack est absent — l'appelant garde son ancien effet.</summary>
    public static bool Explosion(Vector3 point, float scale)
    {
        if (!Ready) return false;
        // Values outside 0.3–3 are clamped before the tier is chosen.
        float s = Mathf.Clamp(scale, 0.3f, 3f);
        // Un obus en l'air part de son point : la variante aérienne du pack quand
        // elle existe, sinon l'explosion standard.
        Vector3 at = point;
        // The ray starts 0.3 m above the point and is 2.5 m long, so ground up to 2.2 m below
        // counts as near. Layer 2 is Unity's Ignore Raycast layer. Layer 8 is also excluded.
        RaycastHit gh; bool nearGround = Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down,
            out gh, 2.5f, ~((1 << 2) | (1 << 8)), QueryTriggerInteraction.Ignore);
        if (nearGround) at = gh.point;
        // Example: scale 1.5 gives the Artillery tier. The chosen effect always plays at scale 1,
        // so s only picks the tier and sizes the fallback.
        string tier = s < 0.7f ? "Generic/Particles/VFX_Explosion_Generic_Small" :
                      s < 1.25f ? "Grenade/Particles/VFX_Explosion_Grenade" :
                      s < 1.8f ? "Artillery/Particles/VFX_Explosion_Artillery" :
                      "Artillery/Particles/VFX_Explosion_Artillery_Large";
        string main = "Explosions/Explosions VFX/" + tier;
        if (!nearGround)
        {
            // The two artillery tiers have no matching aerial prefab, so they share
            // Generic_Large_Aerial. The other tiers try their own "_Aerial" name and keep the
            // ground version if it does not load.
            string ae = tier.StartsWith("Artillery") ? "Generic/Particles/VFX_Explosion_Generic_Large_Aerial" : tier + "_Aerial";
            if (Load("Explosions/Explosions VFX/" + ae)) main = "Explosions/Explosions VFX/" + ae;
        }

        if (Load(main))
        {
            Play(main, nearGround ? at : point, Quaternion.identity, 1f, 9f, always: true);
            return true;
        }

        // Aucune ressource d'explosion dans le pack : flash de tir et squibs
        // de terre superposés en remplacement.
        Vector3 up2 = Vector3.up;
        Play("Shots/Muzzle Flash/Once/VFX_Muzzle_Flash_Shotgun", at + up2 * 0.2f,
             Quaternion.LookRotation(up2), 7f * s, 1.5f, always: true);
        Play("Shots/Squibs/VFX_Squib_Dirt_01", at, Quaternion.LookRotation(up2), 5f * s, 4f, always: true);
        Play("Shots/Squibs/VFX_Squib_Mud_01", at, Quaternion.LookRotation((up2 + Random.insideUnitSphere * 0.3f).normalized), 4f * s, 4f, always: true);
        return true;
    }

    /// <summary>Un véhicule détruit : la grosse explosion d'artillerie au sol,
    /// plus une explosion aérienne au sommet. Rend false si le pack manque
    /// (l'appelant garde Explosion).</summary>
    public static bool VehicleBlast(Vector3 ground, Vector3 top)
    {
        if (!Ready) return false;
        bool ok = false;
        if (Load("Explosions/Explosions VFX/Artillery/Particles/VFX_Explosion_Artillery_Large"))
            { Play("Explosions/Explosions VFX/Artillery/Particles/VFX_Explosion_Artillery_Large", ground, Quaternion.identity, 1f, 9f, always: true); ok = true; }
        if (Load("Explosions/Explosions VFX/Generic/Particles/VFX_Explosion_Generic_Large_Aerial"))
            { Play("Explosions/Explosions VFX/Generic/Particles/VFX_Explosion_Generic_Large_Aerial", top, Quaternion.identity, 0.85f, 9f, always: true); ok = true; }
        // Falls back to Explosion with scale 1.4, the Artillery tier, only when neither prefab
        // loaded.
        return ok || Explosion(top, 1.4f);
    }

    /// <summary>Claquage sec d'un pneu/roue qui part. Rend false si le pack est
    /// absent/coupé : l'appelant garde alors son propre effet.</summary>
    public static bool Pop(Vector3 at)
    {
        if (!Ready) return false;
        if (Load("Explosions/Explosions VFX/Generic/Particles/VFX_Explosion_Generic_Small_Aerial"))
            { Play("Explosions/Explosions VFX/Generic/Particles/VFX_Explosion_Generic_Small_Aerial", at, Quaternion.identity, 0.6f, 6f); return true; }
        // Repli : une petite explosion.
        return Explosion(at, 0.5f);
    }

    /// <summary>Une particule composant d'un prefab du pack ("Smoke", "Flash"…),
    /// pour la REJOUER en continu sur un véhicule touché (vraie fumée, pas une
    /// coquille transparente). L'appelant remplace ses matériaux avant de jouer.</summary>
    public static GameObject Part(string path, string child)
    {
        if (!Ready) return null;
        GameObject pf = Load(path);
        if (!pf) return null;
        // Searches the prefab asset itself, not an instance. A name match without a ParticleSystem
        // is passed over.
        foreach (Transform t in pf.GetComponentsInChildren<Transform>(true))
            if (t.name == child && t.GetComponent<ParticleSystem>()) return t.gameObject;
        return null;
    }

    /// <summary>Impact sur un PERSONNAGE : gerbe de sang + bruit de chair.
    /// Rend false si le pack est absent.</summary>
    public static bool Blood(Vector3 at, Vector3 normal, Vector3 dir)
    {
        if (!Ready) return false;
        Vector3 n = normal.sqrMagnitude > 0.01f ? normal : -dir;
        // Une gerbe à l'entrée, et souvent une seconde dans le sens du coup.
        Play("Shots/Squibs/VFX_Squib_Blood_01", at + n * 0.01f, Quaternion.LookRotation(n), 0.55f, 2.5f);
        // The second spray has a 60% chance and lands 25 cm along the shot.
        if (dir.sqrMagnitude > 0.01f && Random.value < 0.6f)
            Play("Shots/Squibs/VFX_Squib_Blood_01", at + dir.normalized * 0.25f, Quaternion.LookRotation(dir), 0.45f, 2.5f);
        Sound("Fabric", at, 0.6f);
        return true;
    }

    static void Sound(string surface, Vector3 at, float level)
    {
        string path = "WEVfx/Audio/WAV/SFX_Vefects_Shots_Squib_" + surface;
        AudioClip c;
        // Null clips are cached too, so a missing sound is looked up only once.
        if (!clips.TryGetValue(path, out c)) { c = Resources.Load<AudioClip>(path); clips[path] = c; }
        if (!c) return;
        Camera cam = Camera.main;
        // Comme le son d'arme : rien au-delà de 90 m, et le niveau des OPTIONS.
        if (cam && (cam.transform.position - at).sqrMagnitude > 90f * 90f) return;
        try { level *= DordaLin.WEPrefs.EffectsVolume; } catch { /* WEPrefs absent en stub */ }
        var go = new GameObject("WE impact sound") { transform = { position = at } };
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = c; s.volume = level; s.spatialBlend = 1f;
        s.minDistance = 2f; s.maxDistance = 80f;
        s.rolloffMode = AudioRolloffMode.Logarithmic;
        // Pitch varies by ±8% so repeated hits do not sound identical.
        s.pitch = Random.Range(0.92f, 1.08f);
        s.dopplerLevel = 0f;
        s.Play();
        // Each sound gets its own object, destroyed 0.2 s after the clip ends.
        Object.Destroy(go, c.length + 0.2f);
    }
}

/// <summary>Durée de vie d'une instance : assez longue pour la traîne des flammes,
/// puis retour au pool.</summary>
public class WEVfxLife : MonoBehaviour
{
    public float Until;
    public System.Collections.Generic.Queue<GameObject> Pool;
    void Update()
    {
        if (Time.time < Until) return;
        gameObject.SetActive(false);
        WEVfx.Done();
        if (Pool != null) Pool.Enqueue(gameObject);
    }
}

/// <summary>Coupe la lumière de bouche après un instant.</summary>
public class WEMuzzleLight : MonoBehaviour
{
    public float Until;
    Light l;
    void Update()
    {
        if (!l) l = GetComponent<Light>();
        if (l && l.enabled && Time.time > Until) l.enabled = false;
    }
}
