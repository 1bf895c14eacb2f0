using UnityEngine; using KINEMATION.Shared.KAnimationCore.Runtime.Core;
using DordaLin;
// Inertial feel for the first-person gun: look turn, strafe / steps, recoil
// and the ADS mount each ride a stiff 3D VectorSpring, so violent camera
// turns lag the gun by a fraction of a second and the hands ease back into
// the ready pose.
public static class WEFpsFeel {
    public static bool Enabled = true;
    public static float LeadRoll = 0f;
    /// <summary>
    /// Always true.
    /// </summary>
    public static bool Available { get { return true; } }

    // all the sway comes off small offsets animating toward 0 at a per-second
    // rate, recomputed from the input every frame and advanced with the
    // springs' own fixed step through KSpringMath.VectorSpringInterp
    private static Vector2 lookTarget;
    private static Vector3 moveTarget, kickRotTarget, kickPosTarget;
    private static Vector3 lookRot, lookPos, moveRot, movePos, kickRot, kickPos;
    private static float stepPhase, stepAmount, lastAds;
    /// <summary>
    /// mountT starts past the 0.55 s kick window, so no mount kick plays on the first frame.
    /// </summary>
    private static float mountT = 9f, mountSign = 1f;
    private static int lastFrame = -1;

    /// <summary>
    /// The kick springs are the fastest and stiffest, so recoil snaps back quicker than look or
    /// move sway settles.
    /// </summary>
    private static readonly VectorSpring lookRotSpring = Spring(9f, 0.55f, 0.55f);
    private static readonly VectorSpring lookPosSpring = Spring(9f, 0.6f, 0.6f);
    private static readonly VectorSpring moveRotSpring = Spring(7f, 0.7f, 0.5f);
    private static readonly VectorSpring movePosSpring = Spring(7f, 0.7f, 0.5f);
    private static readonly VectorSpring kickRotSpring = Spring(14f, 0.5f, 1.2f);
    private static readonly VectorSpring kickPosSpring = Spring(14f, 0.55f, 1.2f);
    /// <summary>
    /// Spring states persist between frames; Reset clears them so the gun restarts from rest.
    /// </summary>
    private static VectorSpringState sLookRot, sLookPos, sMoveRot, sMovePos, sKickRot, sKickPos;
    private static VectorSpring Spring(float speed, float damping, float stiffness) {
        return new VectorSpring { speed = Vector3.one * speed, damping = Vector3.one * damping,
                                  stiffness = Vector3.one * stiffness, scale = Vector3.one };
    }

    // local position the weapon root sits at this frame (sway offset)
    public static Vector3 GunPos { get; private set; }
    public static Quaternion GunRot { get; private set; } = Quaternion.identity;
    public static Quaternion CamKick { get; private set; } = Quaternion.identity;

    public static void Reset() {
        lookTarget = Vector2.zero;
        kickPosTarget = kickRotTarget = moveTarget = Vector3.zero;
        kickPos = kickRot = movePos = moveRot = lookPos = lookRot = GunPos = Vector3.zero;
        GunRot = CamKick = Quaternion.identity;
        sLookRot.Reset(); sLookPos.Reset(); sMoveRot.Reset();
        sMovePos.Reset(); sKickRot.Reset(); sKickPos.Reset();
    }

    // visible kick in the gun's native frame: +x pitch up, +y yaw right, +z roll
    public static void Shot(float recoil, float ads, bool pistol) {
        // Recoil is clamped to 0.3–3 and cut to 60% at full ADS: recoil 5 with ads 1 gives k =
        // 1.8.
        float k = Mathf.Clamp(recoil, 0.3f, 3f) * Mathf.Lerp(1f, 0.6f, ads);
        kickRotTarget += new Vector3(-Random.Range(2.2f, 3.4f) * k,
                                     Random.Range(-1.2f, 1.2f) * k,
                                     Random.Range(-2.5f, 2.5f) * k * (pistol ? 0.5f : 1f));
        kickPosTarget += new Vector3(Random.Range(-0.004f, 0.004f) * k,
                                     Random.Range(0.002f, 0.008f) * k,
                                     -Random.Range(0.025f, 0.04f) * k);
        // Kicks add up, so sustained fire saturates at 9 degrees and 0.09 units.
        kickRotTarget = Vector3.ClampMagnitude(kickRotTarget, 9f);
        kickPosTarget = Vector3.ClampMagnitude(kickPosTarget, 0.09f);
    }

    public static void Tick(float dYaw, float dPitch, Vector2 move, float speed,
                            float ads, float mass, bool active) {
        // advanced once per frame, however many callers there are
        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        // Disabled or inactive clears all sway, so turning it back on starts from the rest pose.
        if (!Available || !Enabled || !active) { Reset(); return; }
        // A hitch is capped at 0.1 s, which is at most 12 spring steps; a zero delta leaves
        // everything as it was.
        float rdt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
        if (rdt <= 0f) return;
        // Mass sets a lag factor sqrt(mass/3.5) in 0.7–1.6: mass 3.5 gives 1, mass 7 gives 1.41,
        // anything under 1.7 gives 0.7.
        float m = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.5f, mass) / 3.5f), 0.7f, 1.6f);
        // Each frame's turn counts at most 12 per axis and the total at most 14, so a flick cannot
        // throw the gun far.
        lookTarget += new Vector2(Mathf.Clamp(dYaw, -12f, 12f), Mathf.Clamp(dPitch, -12f, 12f)) * m;
        lookTarget = Vector2.ClampMagnitude(lookTarget, 14f);
        // Exponential decay by real time, so the ease-back is the same at any frame rate; heavier
        // guns return slower.
        lookTarget = Vector2.Lerp(lookTarget, Vector2.zero, 1f - Mathf.Exp(-rdt * 6.5f / m));
        moveTarget = Vector3.Lerp(moveTarget, new Vector3(move.x, move.y, 0f), 1f - Mathf.Exp(-rdt * 3.8f));
        // Full step bob is reached at speed 4.5.
        float s01 = Mathf.Clamp01(speed / 4.5f);
        stepAmount = Mathf.Lerp(stepAmount, s01, 1f - Mathf.Exp(-rdt * 3f));
        // Step rate runs from 5.5 to 9.5 rad/s as speed rises.
        stepPhase += rdt * Mathf.Lerp(5.5f, 9.5f, s01);
        float free = 1f - ads;
        float fpv = WEPrefs.FreeAim ? 1f : 0f;
        float yaw = WEBodycam.FreeYaw, pit = WEBodycam.FreePitch;
        // Free aim cuts look pitch and shift to 25% and drops look yaw; roll then follows FreeYaw
        // times LeadRoll, capped at ±30.
        float c = Mathf.Lerp(1f, 0.25f, fpv);

        Vector3 lookR = new Vector3(-lookTarget.y * 0.35f * c,   // pitch
                                    -lookTarget.x * 0.3f * (1f - fpv),
                                    fpv > 0.5f
                                        ? Mathf.Clamp(-yaw * LeadRoll, -30f, 30f) // bank leads the turn
                                        : -lookTarget.x * 1.25f) * Mathf.Lerp(1f, 0.25f, ads);
        Vector3 lookP = new Vector3(-lookTarget.x * 0.0022f * c, lookTarget.y * 0.0018f * c, 0f) * Mathf.Lerp(1f, 0.2f, ads);
        Vector3 moveR = new Vector3(moveTarget.y * 1.6f, -moveTarget.x * 1.7f, -moveTarget.x * 2f) * Mathf.Lerp(1f, 0.3f, ads);
        Vector3 moveP = new Vector3(-moveTarget.x * 0.018f,
                                    -Mathf.Abs(moveTarget.y) * 0.008f - Mathf.Abs(moveTarget.x) * 0.004f,
                                    -Mathf.Max(0f, moveTarget.y) * 0.026f - Mathf.Min(0f, moveTarget.y) * 0.02f)
                        * Mathf.Lerp(1f, 0.3f, ads);
        // step bob: grows with the walking speed
        float st = stepAmount * Mathf.Lerp(1f, 0.25f, ads);
        moveP += new Vector3(Mathf.Sin(stepPhase) * 0.016f,
                             -Mathf.Abs(Mathf.Cos(stepPhase)) * 0.016f + 0.008f, 0f) * st;
        moveR += new Vector3(Mathf.Abs(Mathf.Cos(stepPhase)) * 1.1f,
                             Mathf.Sin(stepPhase) * 2.2f,
                             Mathf.Sin(stepPhase) * 1.2f) * st;

        // mount kick when the sights come up
        if (ads > 0.04f != lastAds > 0.04f) { mountT = 0f; mountSign = ads > lastAds ? 1f : -0.6f; }
        // The mount kick restarts only when ADS crosses 0.04; raising kicks forward, lowering
        // kicks back at 60%.
        lastAds = ads;
        mountT += rdt;
        // Half a sine over 0.55 s, scaled from 1 down to 0.6 by the end.
        float kick = mountT < 0.55f ? Mathf.Sin(Mathf.Clamp01(mountT / 0.55f) * Mathf.PI)
                                      * (1f - mountT / 0.55f * 0.4f) : 0f;
        moveR += new Vector3(3.5f, -2f, 9f) * kick * mountSign;
        // Position uses the absolute sign, so raising and lowering push the gun the same way.
        moveP += new Vector3(0.008f, -0.018f, -0.009f) * kick * Mathf.Abs(mountSign);

        // recoil targets ease back toward zero from the shot offset
        kickRotTarget = Vector3.Lerp(kickRotTarget, Vector3.zero, 1f - Mathf.Exp(-rdt * 22f));
        kickPosTarget = Vector3.Lerp(kickPosTarget, Vector3.zero, 1f - Mathf.Exp(-rdt * 20f));

        // the springs advance at their own fixed 120 Hz step, so the feel
        // stays the same across frame rates
        for (float t = rdt; t > 1e-5f; t -= 0.008333334f) {
            // The last step takes the remainder: 0.02 s runs as 0.00833, 0.00833 and 0.00333.
            float step = Mathf.Min(0.008333334f, t);
            // Look springs get step / m, so a heavier gun trails the view longer.
            lookRot = KSpringMath.VectorSpringInterp(lookRot, ref lookR, lookRotSpring, ref sLookRot, step / m);
            lookPos = KSpringMath.VectorSpringInterp(lookPos, ref lookP, lookPosSpring, ref sLookPos, step / m);
            moveRot = KSpringMath.VectorSpringInterp(moveRot, ref moveR, moveRotSpring, ref sMoveRot, step);
            movePos = KSpringMath.VectorSpringInterp(movePos, ref moveP, movePosSpring, ref sMovePos, step);
            kickRot = KSpringMath.VectorSpringInterp(kickRot, ref kickRotTarget, kickRotSpring, ref sKickRot, step);
            kickPos = KSpringMath.VectorSpringInterp(kickPos, ref kickPosTarget, kickPosSpring, ref sKickPos, step);
        }
        // Outputs are bounded after integration, whatever the springs overshoot.
        lookRot = Vector3.ClampMagnitude(lookRot, 38f); moveRot = Vector3.ClampMagnitude(moveRot, 16f);
        lookPos = Vector3.ClampMagnitude(lookPos, 0.07f); movePos = Vector3.ClampMagnitude(movePos, 0.07f);
        kickRot = Vector3.ClampMagnitude(kickRot, 12f); kickPos = Vector3.ClampMagnitude(kickPos, 0.1f);
        // Offsets are summed as Euler angles and converted once.
        GunRot = Quaternion.Euler(lookRot + moveRot + kickRot);
        GunPos = lookPos + movePos + kickPos;

        // a small share of the recoil kick reaches the camera too
        CamKick = Quaternion.Euler(kickRot.x * Mathf.Lerp(0.3f, 0.18f, ads),
                                   kickRot.y * 0.2f,
                                   kickRot.z * 0.35f + moveRot.z * 0.08f * free);
    }

    public static void Apply(WEGun gun, Quaternion view) {
        // When disabled, the gun gets no feel offsets at all.
        if (!gun || !Available || !Enabled) return;
        gun.Feel(view, GunPos, GunRot);
    }
}
