using System;
using UnityEngine;
using DordaLin;

/// <summary>FPS couleur bodycam (chantier "derniers détails" §12). Le corps se
/// ressent dans le regard. La caméra porte le souffle et le déséquilibre.
/// L'encadré objectif est rendu par distorsion et anneau. Activable par
/// Réglages.</summary>
public static class WEBodycam
{
    public static bool Enabled = true;

    /// <summary>
    /// Each entry point keeps its own timestamp, so calls at different rates get their own dt.
    /// Starting at -1 makes the first dt clamp to 0.1.
    /// </summary>
    static float lastAim = -1f, lastMove = -1f, lastCam = -1f, lastFree = -1f;

    // ---- état ----
    static Vector3 move, aimDir; static bool aimSet;
    static float phase, roll, fatigue, dip, lastVy, lastYaw;
    static Vector3 camOffset;

    // ---- release §13 : lunette progressive ----
    static float lensAim, lensK;              // k appliqué (couche WEBodycamLens)
    public static float PcLensK;              // PC : k exposé pour l'inverse des visées
    public static float LensAmount { get; private set; } // 0..1, tous supports

    // ============ mouvement : fatigue de course ============
    public static Vector3 Move(Vector3 raw, bool run)
    {
        // Capping dt at 0.1 s keeps a stall or pause from producing one large jump.
        float dt = Mathf.Clamp(Time.time - lastMove, 0f, 0.1f); lastMove = Time.time;
        move = raw;
        // Fatigue rises 0.12/s while running with real input and falls 0.08/s otherwise. Full
        // fatigue takes about 8.3 s and recovery about 12.5 s. It stays frozen while disabled.
        if (Enabled) fatigue = Mathf.Clamp01(fatigue + (run && raw.sqrMagnitude > 0.1f ? 0.12f : -0.08f) * dt);
        return move;
    }

    // ============ le corps observé dans le regard ============
    public static Vector3 Aim(Vector3 aimPoint, Vector3 eye, bool aiming, bool running)
    {
        if (!Enabled) return aimPoint;
        Vector3 d = aimPoint - eye; float mag = d.magnitude;
        if (mag < 0.01f) return aimPoint;
        d /= mag;
        float dt = Mathf.Clamp(Time.time - lastAim, 0f, 0.1f); lastAim = Time.time;
        // Snapping on the first call or on a jump over 70° stops the slerp from sweeping slowly
        // across a teleport or respawn.
        if (!aimSet || Vector3.Angle(aimDir, d) > 70f) { aimDir = d; aimSet = true; }
        float rate = aiming ? 16f : (running ? 6f : 8f);
        if (!Application.isMobilePlatform) rate *= 2.5f;
        // 1 - exp(-rate*dt) keeps the smoothing independent of frame rate. For example, rate 16 at
        // 60 fps blends about 23% per frame. Off mobile, the rate is 2.5 times higher, so the lag
        // is shorter.
        aimDir = Vector3.Slerp(aimDir, d, 1f - Mathf.Exp(-rate * dt)).normalized;
        // This is the sway amplitude in radians. At the hip it is 0.35°, and at full fatigue it
        // becomes 0.35 × 2.6 = 0.91°.
        float amp = (aiming ? 0.12f : 0.35f) * (1f + fatigue * 1.6f)
                  * Mathf.Deg2Rad * WEBreath.SwayK;// repos/pieds : souffle dans le regard
        float t = Time.time;
        Vector3 up = Vector3.Cross(Vector3.up, aimDir);
        // When aiming straight up or down, the cross product vanishes, so a fixed axis is used
        // instead.
        if (up.sqrMagnitude < 1e-4f) up = Vector3.right; up.Normalize();
        Vector3 side = Vector3.Cross(aimDir, up);
        // souffle lent hanche/épaules (l'arme suit la ligne principale, §12)
        Vector3 res = (aimDir
            + up * (Mathf.PerlinNoise(t * 0.45f, 3.1f) - 0.5f) * 2f * amp
            + side * (Mathf.Sin(t * 1.35f) * 0.6f + (Mathf.PerlinNoise(t * 0.4f, 7.7f) - 0.5f)) * amp).normalized;
        // The original distance is kept, so only the direction is swayed.
        return eye + res * mag;
    }

    // ============ caméra FPS bodycam : balancement, roll, déséquilibre ============
    public static void Camera(Transform view, WESkeleton body, bool firstPerson, bool aiming)
    {
        // The lens runs before the Enabled check, so its fade still progresses when the motion
        // effects are off.
        Lens(view, firstPerson && WEPrefs.BodycamView, aiming);// release : indépendant de Enabled
        // Clearing the offset means that re-enabling starts from a neutral camera instead of a
        // stale bob.
        if (!Enabled || !view || !body || !body.Pelvis || !firstPerson) { camOffset = Vector3.zero; return; }
        float dt = Mathf.Clamp(Time.time - lastCam, 0f, 0.1f); lastCam = Time.time;
        Vector3 vel = body.PelvisVelocity;
        Vector3 h = Vector3.ProjectOnPlane(vel, Vector3.up);
        float spd = h.magnitude;
        float aimK = aiming ? 0.3f : 1f;
        // Bob reaches full strength at 4.5 m/s. Aiming scales it by 0.3 and animated bodies by
        // 0.45.
        float step = Mathf.Clamp01(spd / 4.5f) * aimK * (body.Animated ? 0.45f : 1f);
        // The step frequency runs from 3.2 rad/s at rest to about 10.2 rad/s at 4.5 m/s.
        phase += dt * (3.2f + spd * 1.55f);          // pas : marche lente / plein sprint
        // A landing is a fall faster than 3.5 m/s followed by vertical speed recovering above
        // -0.5. For example, a fall at -5 m/s gives a 0.09 m dip, capped at 0.12, which drains at
        // 0.35 m/s.
        if (lastVy < -3.5f && vel.y > -0.5f) dip = Mathf.Min(0.12f, -lastVy * 0.018f); // réception
        lastVy = vel.y; dip = Mathf.MoveTowards(dip, 0f, dt * 0.35f);
        // roll de course : opposé à la latérale du mouvement + lacet de virage (§12.4)
        float side = Vector3.Dot(h, view.right);
        // DeltaAngle handles the 359°→1° wrap, and the dt floor avoids dividing by zero. The yaw
        // is read before this method adds its own rotation.
        float yaw = view.eulerAngles.y; float dyaw = Mathf.DeltaAngle(lastYaw, yaw) / Mathf.Max(dt, 1e-3f);
        lastYaw = yaw;
        // Roll is limited to ±3.2°. For example, 2 m/s of sideways motion alone gives -1.8°.
        float rollT = Mathf.Clamp(-side * 0.9f - dyaw * 0.006f, -3.2f, 3.2f) * (aiming ? 0.35f : 1f);
        roll = Mathf.Lerp(roll, rollT, 1f - Mathf.Exp(-6f * dt));
        Vector3 off = new Vector3(
            Mathf.Sin(phase) * 0.022f * step,
            (Mathf.Abs(Mathf.Sin(phase)) - 0.5f) * 0.032f * step - dip,  // cloche en pas + plongeon
            0f);
        camOffset = Vector3.Lerp(camOffset, off, 1f - Mathf.Exp(-14f * dt));
        // bruit lent : arrêts nets, hésitations
        float nx = (Mathf.Sin(Time.time * 1.3f) * 0.12f + (Mathf.PerlinNoise(Time.time * 0.3f, 1.7f) - 0.5f) * 0.2f)
                   * (1f + fatigue * 2f) * (aiming ? 0.4f : 1f) * WEBreath.SwayK;
        // The offset is applied in view space before the rotation below changes the axes.
        view.position += view.rotation * camOffset;
        view.rotation = view.rotation * Quaternion.Euler(nx + Mathf.Sin(phase * 2f) * 0.35f * step,
                                                          Mathf.Sin(phase) * 0.25f * step, roll);
    }

    static void Lens(Transform view, bool on, bool aiming)
    {
        // Without a Camera, LensAmount is not advanced at all.
        Camera cam = view ? view.GetComponent<Camera>() : null;
        if (!cam) return;
        // Unscaled time lets the fade finish during pauses or slow motion.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        float target = on ? 1f : 0f;
        // A rate of 3/s fades fully in or out in about 1/3 s.
        LensAmount = Mathf.MoveTowards(LensAmount, target, dt * 3f);  // ~0,35 s
        lensAim = Mathf.MoveTowards(lensAim, aiming ? 1f : 0f, dt * 4f);
        WEBodycamLens lens = cam.GetComponent<WEBodycamLens>();
        if (LensAmount <= 0f)
        {
            if (lens && lens.enabled) lens.enabled = false;
            return;
        }
        if (!lens) lens = cam.gameObject.AddComponent<WEBodycamLens>();
        if (!lens.enabled) lens.enabled = true;
        // ADS d'arme : distorsion réduite de moitié ; scope actif : ×0,3
        lens.Strength = LensAmount * Mathf.Lerp(1f, 0.5f, lensAim) * (WEScope.ActiveView ? 0.3f : 1f);
        lens.Ring = LensAmount;
        lensK = lens.Strength;
        // This heartbeat is needed because the lens shuts itself off when it is not refreshed
        // within 2 frames.
        lens.Stamp = Time.frameCount;
    }

    /// <summary>Véhicule : l'encadré suit le rétroviseur (mêmes profondeur/FOV).</summary>
    public static void VehicleLens(Transform view, bool on) => Lens(view, on && WEPrefs.BodycamView, false);

    /// <summary>Forcé à zéro (sortie de session) : aucun encadré résiduel.</summary>
    public static void LensOff() { lensK = 0f; LensAmount = 0f; }

    /// <summary>Projection code de la distorsion pour les marqueurs PC : un point
    /// écran passe dans la position que lui donne l'image déformée (inverse
    /// itérée — le même modèle que le shader).</summary>
    public static Vector3 OnScreen(Vector3 sp)
    {
        // The stronger of the layer's k and the exposed k is used, so markers match whichever
        // distortion is on screen.
        float k = Mathf.Max(lensK, PcLensK);
        float w = Screen.width, h = Screen.height;
        if (k <= 0.001f || w <= 0f || h <= 0f) return sp;
        float asp = w / h;
        Vector2 u = new Vector2(sp.x / w - 0.5f, sp.y / h - 0.5f), t = u;
        // zMin is r2 at the horizontal screen edge (x = ±0.5 scaled by aspect), so the scale
        // factor is 1 there and zMult (0.82 at k = 1) at the centre.
        float zMin = 0.25f * asp * asp, zMult = 1f - 0.18f * k;
        // A fixed-point iteration inverts the distorted position. Six passes are a fixed budget,
        // not a convergence test.
        for (int i = 0; i < 6; i++)
        {
            float r2 = t.x * t.x * asp * asp + t.y * t.y;
            t = u / (zMult + (1f - zMult) * r2 / zMin);
        }
        return new Vector3((t.x + 0.5f) * w, (t.y + 0.5f) * h, sp.z);
    }

    /// <summary>Champ de vision élargi par l'encadré (+20° repos → +6° ADS) et,
    /// si WEKinView est active, de +12° repos → +4° ADS.</summary>
    public static float Fov(float fov, float ads)
    {
        // For example, a 60° field at full lens with no ADS gives 80°, or 92° with WEKinView.
        return fov + LensAmount * Mathf.Lerp(20f, 6f, ads)
                   + (WEKinView.Active ? Mathf.Lerp(12f, 4f, ads) : 0f);
    }

    // ============ release §13 : visée flottante + friction adaptative ============
    public static float FreeYaw { get; private set; }   // bouées lissées (°)
    public static float FreePitch { get; private set; }

    /// <summary>
    /// These tunables set the walking hip case. Running and ADS blend toward fixed values.
    /// </summary>
    public static float LeadYaw = 32f, LeadPitch = 11f, LeadFollow = 8f, LeadDamp = 0.5f, LeadDead = 2.5f;

    /// <summary>Ajoute aux deltas de visée des bouées flottantes : le viseur
    /// rattrape le regard par un ressort amorti (§13.2/§13.3). ADS : bouées
    /// resserrées et ressort plus raide ; course : plus lâche. Désactivé : les
    /// bouées restantes sont rendues d'un coup.</summary>
    public static void FreeAim(ref float dYaw, ref float dPitch, bool on, float ads, bool running)
    {
        float dt = Mathf.Clamp(Time.time - lastFree, 0f, 0.1f);
        lastFree = Time.time;
        if (!on || !WEPrefs.FreeAim) // kill-switch : reprend les bouées
        {
            dYaw += FreeYaw; dPitch += FreePitch;
            // Velocities are zeroed too, otherwise the spring would resume with a stale push.
            FreePitch = FreeYaw = camVelYaw = camVelPitch = 0f;
            return;
        }
        float ru = running ? 1f : 0f;
        // limites et friction (§13.8) : le course est plus lâche et moins amorti
        float maxYaw = Mathf.Lerp(Mathf.Lerp(LeadYaw, 11f, ru), 2.6f, ads);
        float maxPitch = Mathf.Lerp(Mathf.Lerp(LeadPitch, 5f, ru), 1.8f, ads);
        float wn = Mathf.Lerp(Mathf.Lerp(LeadFollow, 9f, ru), 15f, ads);
        float damp = Mathf.Lerp(Mathf.Lerp(LeadDamp, 0.65f, ru), 0.9f, ads);
        // The deadzone applies only at the hip while walking, and it is zero at full ADS or when
        // running.
        float dead = LeadDead * (1f - ads) * (1f - ru);
        // bouées rongées par le déplacement (advance) — le tir est déjà parti
        // oeil fixé sur la cible, elles rattrapent (§13.3)
        float y = FreeYaw + dYaw, p = FreePitch + dPitch, oy = 0f, op = 0f;
        // Substeps are at most 0.02 s to keep the spring stable. For example, dt 0.1 gives 5
        // steps, and dt 0.016 gives 1.
        int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.02f)); float s = dt / n;
        for (int i = 0; i < n; i++) // ressort sous pas fixe (strict à 50 Hz)
        {
            // Beyond the deadzone the spring pulls on the excess, and the 6% linear term still
            // drains small offsets inside it.
            float ey = Mathf.Sign(y) * Mathf.Max(0f, Mathf.Abs(y) - dead) + y * 0.06f;
            float ep = Mathf.Sign(p) * Mathf.Max(0f, Mathf.Abs(p) - dead * 0.6f) + p * 0.06f;
            camVelYaw += (wn * wn * ey - 2f * damp * wn * camVelYaw) * s;
            camVelPitch += (wn * wn * 1.3f * ep - 2f * damp * wn * 1.14f * camVelPitch) * s;
            float stepY = camVelYaw * s, stepP = camVelPitch * s;
            y -= stepY; p -= stepP; oy += stepY; op += stepP;
        }
        // plafond absolu (§13.8) : pas de lueur hors champ quoi qu'il arrive
        float ny = Mathf.Clamp(y, -maxYaw, maxYaw), np = Mathf.Clamp(p, -maxPitch, maxPitch);
        // The clamped excess goes to the view, so the output delta plus the new float always
        // equals the old float plus the input delta.
        oy += y - ny; op += p - np;
        dYaw = oy; dPitch = op;   // deltas appliqués ; bouées = reste
        FreeYaw = ny; FreePitch = np;
    }

    /// <summary>Orientation de l'arme = regard + bouées flottantes.</summary>
    public static Quaternion Gun(Quaternion look)
        => look * Quaternion.Euler(FreePitch, FreeYaw, 0f);

    // ------- vitesses du ressort des bouées --------
    static float camVelYaw, camVelPitch;

    /// <summary>En bodycam l'arme reste dans le champ (§13.4) : tenue à l'épaule
    /// qui suit le regard, le canon ne s'en écarte que de ses bouées.</summary>
    public static void HoldInView(WEGun rifle, Vector3 eye, Quaternion look, float ads)
    {
        if (!rifle || !WEPrefs.BodycamView) return;
        Quaternion bf = Gun(look);
        Vector3 shoulder = rifle.Pistol ? new Vector3(0.06f, -0.17f, 0.36f)
            : new Vector3(0.075f, -0.15f, Mathf.Clamp(-0.08f - rifle.RearZ, 0.12f, 0.22f));
        Vector3 want = eye + (look * shoulder)            // l'épaule suit le regard,
             + (bf * Vector3.forward - look * Vector3.forward) * 0.30f; // le canon n'emporte que ses bouées
        rifle.Drive(want, rifle.HoldFor(bf * Quaternion.Euler(1.5f, -2f, 0f)));
    }
}

/// <summary>Couche de distorsion de la bodycam (shader DordaLin/Bodycam) :
/// attachée sur la caméra tant que l'encadré est visible, coupée dès
/// qu'elle n'est plus pilotée. Shader absent → image inchangée.</summary>
public class WEBodycamLens : MonoBehaviour
{
    public int Stamp;
    /// <summary>
    /// The material is shared by all lenses, and tried limits Shader.Find to one attempt even on
    /// failure.
    /// </summary>
    static Material mat;
    static bool tried;

    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        if (!mat && !tried)
        {
            tried = true;
            Shader sh = Shader.Find("Hidden/DordaLin/Bodycam");
            if (sh && sh.isSupported)
            {
                mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            else Debug.LogWarning("[WE] objectif bodycam : shader indisponible");
        }
        // A Stamp more than 2 frames old means nothing drives the lens. LensOff also zeroes
        // LensAmount, so the next activation fades in from 0.
        if (Time.frameCount - Stamp > 2)
        {
            // plus piloté (arme posée, véhicule, menu, session finie) : effet coupé
            // ET k remis à zéro → WEBodycam.OnScreen / le FOV reviennent à la normale.
            WEBodycam.LensOff();
            enabled = false;
            // The pass-through copy is required because OnRenderImage must write dst or the camera
            // output is lost.
            Graphics.Blit(src, dst);
            return;
        }
        if (!mat || (Strength <= 0.001f && Ring <= 0.001f))
        {
            Graphics.Blit(src, dst);
        }
        else
        {
            mat.SetFloat("_Strength", Strength);
            mat.SetFloat("_Ring", Ring);
            Graphics.Blit(src, dst, mat);
        }
    }

    public float Strength = 1f;           // barillet piloté par WEBodycam
    public float Ring = 1f;               // encadré 0..1 (la distorsion suit — release §13.5)
}
