using UnityEngine;
using DordaLin;

/// Third-person follow camera for armoured cars. While you are in one, the
/// camera holds a little behind and above it, and the mouse orbits you round.
///
/// It writes the camera's TRANSFORM directly (position + rotation) and never
/// touches transform.parent.
///
/// Runs late, so the vehicle and the other cameras have written their pose
/// before this one takes the camera.
[DefaultExecutionOrder(5000)]
public class WECarCam : MonoBehaviour
{
    /// <summary>
    /// The one instance. Boot runs after each scene load, so this check keeps a second camera
    /// object from being made.
    /// </summary>
    static WECarCam inst;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (inst)
        {
            return;
        }
        GameObject go = new GameObject("DordaLin car camera");
        // Survives scene changes, so the same instance serves every level.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<WECarCam>();
    }
    /// <summary>
    /// lastLook starts at -10 so unscaledTime minus lastLook is already over 2 seconds, and the
    /// orbit settles behind the car from the first frame.
    /// </summary>
    float yaw, orbitYaw, orbitPitch, lastLook = -10f;
    bool had;
    Vector3 camVel, myCam;
    bool had2;
    float camDist;
    Transform camDistFor, carBoxFor;
    Bounds carBox;

    void LateUpdate()
    {
        Transform t = WENet.Active ? WENet.MyVehicle : null;
        Camera cam = Camera.main;
        if (!t || !cam)
        {
            had = false;
            // Left the vehicle: let the turret cam restore the field of view.
            if (Gunner && cam)
            {
                // With no vehicle, GunnerCam finds no armed seat, so it clears Scoped and puts the
                // field of view back to baseFov.
                GunnerCam(cam);
            }
            Gunner = false;
            return;
        }
        // In the driver's seat the driver's cab overrides this.
        if (WEVehView.Drive(cam, t.GetComponent<WECar>(), WENet.MySeat))
        {
            had = false;
            Gunner = false;
            return;
        }
        if (GunnerCam(cam))
        {
            // had is cleared so that leaving the gun starts a fresh orbit behind the car.
            had = false;
            return;
        }
        float heading = t.eulerAngles.y;
        if (!had)
        {
            yaw = heading;
            orbitYaw = orbitPitch = 0f;
            had = true;
            had2 = false;
        }
        // Frame-rate independent smoothing. At 60 fps the step is 1 - exp(-3.5/60), about 0.057 of
        // the gap per frame. LerpAngle takes the short way across 0/360.
        yaw = Mathf.LerpAngle(yaw, heading, 1f - Mathf.Exp(-Time.deltaTime * 3.5f));

        float sens = WEPrefs.Sensitivity * 0.8f;
        float dx = WETouch.GetAxis("Mouse X") * sens;
        float dy = WETouch.GetAxis("Mouse Y") * sens * (WEPrefs.InvertY ? -1f : 1f);
        // The orbit holds where you put it and only settles back behind the car
        // once the mouse has been still for two seconds.
        if (Mathf.Abs(dx) + Mathf.Abs(dy) > 0.01f)
        {
            lastLook = Time.unscaledTime;
        }
        // Wraps into [-180, 180). For example 170 + 20 gives Repeat(370, 360) = 10, then minus 180
        // gives -170.
        orbitYaw = Mathf.Repeat(orbitYaw + dx + 180f, 360f) - 180f;
        // Combined with the 14 degree base tilt, the view pitches between 2 and 59 degrees down.
        orbitPitch = Mathf.Clamp(orbitPitch - dy, -12f, 45f);
        if (Time.unscaledTime - lastLook > 2f)
        {
            float back = 1f - Mathf.Exp(-Time.deltaTime * 2.2f);
            orbitYaw = Mathf.LerpAngle(orbitYaw, 0f, back);
            orbitPitch = Mathf.Lerp(orbitPitch, 0f, back);
        }
        Quaternion orbit = Quaternion.Euler(14f + orbitPitch, yaw + orbitYaw, 0f);

        WECar car = t.GetComponent<WECar>();
        // The car's centre is taken flat at the hull's local y = 0, then raised 1.6 m in world
        // space.
        Vector3 focus = (car
            ? t.TransformPoint(new Vector3(car.CentreLocal.x, 0f, car.CentreLocal.z))
            : t.position) + Vector3.up * 1.6f;
        // Further back for a heavy vehicle or a helicopter.
        float follow = car && car.Kind != null
            ? (car.Kind.Heli ? 30f : car.Kind.Mass > 20000f ? 18f : car.Kind.Mass > 8000f ? 16f : 13f)
            : 13f;
        // Only the helicopter distance (30) is over 25, so only a helicopter gets the 6 m lift.
        Vector3 want = focus - orbit * Vector3.forward * follow + Vector3.up * (follow > 25f ? 6f : 3.2f);

        // The camera stays clear of the whole vehicle's bounds, pushed outwards
        // and up if it has to.
        if (!carBoxFor || (carBoxFor != t))
        {
            carBoxFor = t;
            // The actual renderers, not a guess from the wheel positions.
            carBox = new Bounds(t.position, Vector3.zero);
            bool any = false;
            foreach (Renderer rd in t.GetComponentsInChildren<Renderer>())
            {
                if (!rd || rd is ParticleSystemRenderer)
                {
                    continue;
                }
                // The world-space renderer bounds are re-expressed as their eight corners in the
                // vehicle's local frame, so the box turns with the hull.
                Bounds rb = new Bounds(t.InverseTransformPoint(rd.bounds.center), Vector3.zero);
                foreach (float sx in new float[] { -1f, 1f })
                foreach (float sy in new float[] { -1f, 1f })
                foreach (float sz in new float[] { -1f, 1f })
                {
                    rb.Encapsulate(t.InverseTransformPoint(rd.bounds.center +
                        Vector3.Scale(rd.bounds.extents, new Vector3(sx, sy, sz))));
                }
                if (any)
                {
                    carBox.Encapsulate(rb);
                }
                else
                {
                    // The first renderer replaces the seed box instead of growing it.
                    carBox = rb;
                    any = true;
                }
            }
            // This adds 1.2 to the size, so 0.6 m of clearance on each side.
            carBox.Expand(1.2f);
        }
        // At most 30 pushes of 0.4 m outwards and 0.15 m up, so no more than 12 m out and 4.5 m
        // up.
        for (int guard = 0; guard < 30 && carBox.Contains(t.InverseTransformPoint(want)); guard++)
        {
            want += (want - focus).normalized * 0.4f + Vector3.up * 0.15f;
        }

        // The trench field has its own ground height; keep the camera above it.
        if (WETrenchField.Active)
        {
            float floor = WETrenchField.HeightAt(want) +
                (car && car.Kind != null && car.Kind.Heli ? 4f : 1.5f);
            if (want.y < floor)
            {
                want.y = floor;
            }
        }

        // Keep the lens clear of the ground and any building, so that
        // leaning behind something or coming down a slope does not put
        // the whole car inside a wall.
        want = Lift(want, t, car && car.Kind != null && car.Kind.Heli);

        // A new car is a new orbit: never glide here.
        if (!had2 || (myCam - want).sqrMagnitude > 400f)
        {
            myCam = want;
            camVel = Vector3.zero;
        }
        else if ((myCam - want).sqrMagnitude > 9f)
        {
            myCam = Vector3.SmoothDamp(myCam, want, ref camVel, 0.12f);
        }
        else
        {
            myCam = want; // already there: do not creep a centimetre a frame
            camVel = Vector3.zero;
        }
        cam.transform.position = myCam;
        had2 = true;
        cam.transform.rotation = Quaternion.LookRotation(focus + Vector3.up * 0.3f - cam.transform.position, Vector3.up);
        // Puts back a normal lens if a zoomed value below 55 is still set.
        if (cam.fieldOfView < 55f)
        {
            cam.fieldOfView = 65f;
        }
    }

    /// True while the player mans an armed vehicle's gun.
    public static bool Gunner { get; private set; }
    /// True while that gunner aims through the sight.
    public static bool Scoped { get; private set; }

    // Turret gunner: a free mouse look along the barrel, firing where the
    // crosshair is. Only from an intact, armed vehicle and seat 1.
    bool GunnerCam(Camera cam)
    {
        int seat;
        WECar gcar = MyCar(out seat);
        // Seat 1 is the only seat given the gun.
        bool g = gcar && gcar.Armed && seat == 1 && !gcar.Wrecked;
        Gunner = g;
        if (!g)
        {
            aimInit = false;
            if (Scoped)
            {
                Scoped = false;
                WERpgScope.ForceVehicle = false;
                if (baseFov > 0f)
                {
                    cam.fieldOfView = baseFov;
                }
            }
            return false;
        }
        if (!aimInit)
        {
            aimYaw = gcar.TurretYaw;
            aimPitch = gcar.TurretPitch;
            aimInit = true;
            // The unzoomed lens is saved on entry. A value already zoomed below 55 is taken as 65.
            baseFov = cam.fieldOfView < 55f ? 65f : cam.fieldOfView;
        }

        WEBrain me = WENet.MySoldier;
        bool tightAim = me && me.Input.Aim;
        WEBattle battle = WEBattle.Instance;
        if (battle && battle.AimingDownSights)
        {
            tightAim = true;
        }
        // The sensitivity is divided by the zoom so aiming slows as the view narrows. With a base
        // of 65, a heavy sight gives 65 / 2.7, about 24 degrees.
        float zoomTo = tightAim ? (gcar.Kind.Heavy ? 2.7f : 1.6f) : 1f;
        float sens = WEPrefs.Sensitivity * 0.8f / zoomTo;
        float dx = WETouch.GetAxis("Mouse X") * sens;
        float dy = WETouch.GetAxis("Mouse Y") * sens * (WEPrefs.InvertY ? -1f : 1f);

        // The touch turret stick slews the turret the same way as the mouse.
        dx += WETouch.Turret * gcar.Kind.Traverse * 0.7f * Time.deltaTime / zoomTo;

        aimYaw = Mathf.Repeat(aimYaw + dx + 180f, 360f) - 180f;
        aimPitch = Mathf.Clamp(aimPitch + dy, gcar.Kind.MinPitch, gcar.Kind.MaxPitch);

        Transform car = gcar.transform;
        // Pitch is negated because a positive Euler x tilts the view down.
        Vector3 aimDir = car.rotation * (Quaternion.Euler(-aimPitch, aimYaw, 0f) * Vector3.forward);
        Vector3 head = gcar.TurretPivotWorld;

        Vector3 camPos;
        if (tightAim)
        {
            // Looking through the sight: a heavy gun puts the eye ahead of the
            // pivot, a light one just behind it.
            camPos = gcar.Kind.Heavy
                ? head + aimDir * 2.2f + car.up * 0.25f
                : head - aimDir * 0.9f + car.up * 0.32f;
            cam.fieldOfView = baseFov / zoomTo;
        }
        else if (WEVehView.GunnerFirstPerson(gcar, seat))
        {
            // First person: your eye at the sight or the grip.
            Vector3 flat = Vector3.ProjectOnPlane(aimDir, Vector3.up).normalized;
            // When the aim is straight up or down, the flat projection is zero, so the hull's
            // forward is used instead.
            if (flat.sqrMagnitude < 0.1f)
            {
                flat = car.forward;
            }
            camPos = gcar.Kind.Heavy
                ? head + car.up * 1.05f - flat * 0.55f
                : gcar.GripWorld - flat * 0.38f + Vector3.up * 0.30f;
            cam.fieldOfView = WEBodycam.Fov(WEPrefs.FieldOfView, 0f);
            if (cam.nearClipPlane > 0.03f)
            {
                cam.nearClipPlane = 0.03f;
            }
            WEBodycam.VehicleLens(cam.transform, true);
        }
        else
        {
            // Machine gun along the barrel: behind and above the mount.
            Vector3 flat = Vector3.ProjectOnPlane(aimDir, Vector3.up).normalized;
            if (flat.sqrMagnitude < 0.1f)
            {
                flat = car.forward;
            }
            camPos = head - aimDir * 13f + Vector3.up * 3.2f;
            // The helicopter flag is not passed on here, so this view keeps the ground-vehicle
            // lift rules.
            camPos = Lift(camPos, car, false);
            cam.fieldOfView = baseFov;
        }
        Scoped = tightAim;
        WERpgScope.ForceVehicle = tightAim && gcar.Kind.Heavy;

        // Every frame, so nothing else writing this camera can float it off.
        cam.transform.position = camPos;
        cam.transform.rotation = Quaternion.LookRotation(aimDir, Vector3.up);

        // The round goes where the crosshair is.
        GunAimPoint = cam.transform.position + cam.transform.forward * 1500f;
        // RaycastAll returns hits in no set order, so the nearest one is picked here, skipping the
        // gunner's own vehicle.
        RaycastHit[] hs = Physics.RaycastAll(cam.transform.position,
            cam.transform.forward, 1500f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        foreach (RaycastHit h in hs)
        {
            if (h.distance < best && !h.transform.IsChildOf(car))
            {
                best = h.distance;
                GunAimPoint = h.point;
            }
        }
        return true;
    }

    public static Vector3 GunAimPoint;

    // Turret yaw/pitch persist while gunning.
    static float aimYaw, aimPitch;
    static bool aimInit;
    static readonly RaycastHit[] camHits = new RaycastHit[32];

    /// <summary>
    /// -1 means no lens has been saved yet, and the restore is skipped.
    /// </summary>
    static float baseFov = -1f;

    /// Fills a gunner's input: aim at the crosshair point and hold the vehicle still.
    public static void FillGunner(ref DordaLin.WEInput a)
    {
        a.AimPoint = GunAimPoint;
        // A gunner never drives. The vehicle is braked and held still.
        a.Throttle = 0f;
        a.Steer = 0f;
        a.Brake = true;
        a.Move = Vector3.zero;
        a.Run = false;
        a.Jump = false;
    }

    /// The player's own car and seat. Null on feet.
    static WECar MyCar(out int seat)
    {
        seat = -1;
        Transform t = WENet.Active ? WENet.MyVehicle : null;
        WEBrain me = WENet.MySoldier;
        WECar gcar = t ? t.GetComponent<WECar>() : null;
        if (!gcar || !me)
        {
            return null;
        }
        seat = WENet.MySeat;
        return gcar;
    }

    // Raises the camera in steps until nothing but the ground, the vehicle
    // itself or a ragdoll bone is near it.
    Vector3 Lift(Vector3 want, Transform car, bool heli)
    {
        float up = 0f;
        // Up to 14 tests 1.5 m apart. If every test is blocked, the lift reaches 21 m.
        for (int step = 0; step < 14; step++)
        {
            Vector3 at = want + Vector3.up * up;
            // The terrain alone is not enough; a wall or a bush standing on it
            // also counts, so test a sphere there and keep the eye above.
            int n = Physics.OverlapSphereNonAlloc(at, 0.6f, liftCols, ~0,
                QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = liftCols[i];
                if (c && !c.transform.IsChildOf(car) && !(c is TerrainCollider)
                    && !c.name.StartsWith("WE ground") && !(c.attachedRigidbody && c.attachedRigidbody.GetComponent<DordaLin.WEBone>()))
                {
                    blocked = true;
                    break;
                }
            }
            if (!blocked)
            {
                break;
            }
            up += 1.5f;
        }
        // Settle over a few frames rather than jump.
        if (liftFor != car) { liftFor = car; liftNow = up; }
        // The camera rises quickly (rate 6) and sinks slowly (rate 1.5), so it does not dip back
        // into a wall it just cleared.
        float k = 1f - Mathf.Exp(-Time.deltaTime * (up > liftNow ? 6f : 1.5f));
        liftNow = Mathf.Lerp(liftNow, up, k);
        return want + Vector3.up * liftNow;
    }

    static readonly Collider[] liftCols = new Collider[16];
    float liftNow;
    Transform liftFor;

    // Context hint for the vehicle controls, refreshed four times a second.
    float nextHint;
    string hint = "";
    GUIStyle st;
    Texture2D px;

    void Update()
    {
        // Unscaled time keeps the refresh going while the game is paused or slowed.
        if (Time.unscaledTime < nextHint)
        {
            return;
        }
        nextHint = Time.unscaledTime + 0.25f;
        // The hint is cleared first, so every early return leaves no hint on screen.
        hint = "";
        if (!WENet.Active || WENet.State != WEState.InGame)
        {
            return;
        }
        // The drone camera and the vehicle panel own the screen; keep them bare.
        if (WEDroneCam.Busy || WEVehPanel.Open)
        {
            return;
        }
        if (WENet.MyVehicle)
        {
            WECar car = WENet.MyVehicle.GetComponent<WECar>();
            bool heli = car && car.Kind != null && car.Kind.Heli;
            hint = WELang.T("USE: get out") + (Gunner
                ? "  ·  " + WELang.T("AIM: sight  ·  FIRE: shoot")
                : WENet.MyDriving ? "  ·  " + WELang.T(heli ? "stick: fly · JUMP: up · CROUCH: down" : "stick: drive") : "");
            return;
        }

        WEBrain me = WENet.MySoldier;
        if (!me || !me.Alive)
        {
            return;
        }
        Vector3 p = me.Here;
        foreach (WECar c in WECar.Cars)
        {
            if (c && c.Team == me.Team)
            {
                Vector3 d = (c.transform.position - p);
                d.y = 0;
                // Only the horizontal distance counts: 4.5 m, or 6 m for vehicles with more than
                // five seats.
                if (d.magnitude < (4.5f + (c.Kind != null && c.Kind.Seats > 5 ? 1.5f : 0f)))
                {
                    hint = WELang.T("USE: get in");
                    return;
                }
            }
        }
        WECarTent depot = WECarTent.Near(p, 7f);
        if (depot && depot.Team == me.Team)
        {
            hint = WELang.T("USE: take a vehicle");
        }
    }

    void OnGUI()
    {
        if (WEGameMaster.On)
        {
            return;
        }
        if (Gunner && !Scoped && Event.current.type == EventType.Repaint)
        {
            // The crosshair is drawn only on the Repaint pass and is hidden while scoped.
            Crosshair();
        }
        if (hint.Length == 0 || WETouchControls.VehicleHud)
        {
            return;
        }
        if (st == null)
        {
            st = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        }
        // The font is 3% of screen height, for example 32 px at 1080.
        st.fontSize = Mathf.RoundToInt(Screen.height * 0.03f);
        // Printed at 70% of the height, below the gun name, with a shadow.
        float hw = Screen.width, hh = Screen.height;
        st.normal.textColor = new Color(0, 0, 0, 0.7f);
        // The same text, offset 2 px in dark, gives the shadow.
        GUI.Label(new Rect(2, hh * 0.7f + 2, hw, hh * 0.05f), hint, st);
        st.normal.textColor = new Color(0.95f, 0.92f, 0.75f);
        GUI.Label(new Rect(0, hh * 0.7f, hw, hh * 0.05f), hint, st);
    }

    // The gunner's crosshair, drawn on screen with a dark outline, with the
    // vehicle's gun named below it.
    void Crosshair()
    {
        if (!px)
        {
            // One white pixel, tinted through GUI.color for each bar.
            px = new Texture2D(1, 1);
            px.SetPixel(0, 0, Color.white);
            px.Apply();
        }
        float w = Screen.width, h = Screen.height;
        // At 1080 px height, len is 32.4 and the thickness is 3.24. Each arm is 0.7 × len, about
        // 22.7 px, leaving a gap of about 9.7 px around the centre.
        float len = h * 0.030f, t = Mathf.Max(2f, h * 0.003f);
        float cx = w * 0.5f, cy = h * 0.5f;
        GUI.color = new Color(0, 0, 0, 0.6f);
        // The dark pass is 1 px larger on every side, which gives the outline.
        GUI.DrawTexture(new Rect(cx - len - 1, cy - t * 0.5f - 1, len * 0.7f + 2, t + 2), px);
        GUI.DrawTexture(new Rect(cx + len * 0.3f - 1, cy - t * 0.5f - 1, len * 0.7f + 2, t + 2), px);
        GUI.DrawTexture(new Rect(cx - t * 0.5f - 1, cy - len - 1, t + 2, len * 0.7f + 2), px);
        GUI.DrawTexture(new Rect(cx - t * 0.5f - 1, cy + len * 0.3f - 1, t + 2, len * 0.7f + 2), px);
        GUI.color = new Color(1, 0.95f, 0.75f, 0.95f);
        GUI.DrawTexture(new Rect(cx - len, cy - t * 0.5f, len * 0.7f, t), px);
        GUI.DrawTexture(new Rect(cx + len * 0.3f, cy - t * 0.5f, len * 0.7f, t), px);
        GUI.DrawTexture(new Rect(cx - t * 0.5f, cy - len, t, len * 0.7f), px);
        GUI.DrawTexture(new Rect(cx - t * 0.5f, cy + len * 0.3f, t, len * 0.7f), px);
        // Reset so later GUI drawing is not tinted.
        GUI.color = Color.white;
        int seat;
        WECar mc = MyCar(out seat);
        if (!mc || mc.Kind == null)
        {
            return;
        }
        string gun = mc.Kind.Gun != null ? mc.Kind.Gun.Name : "";
        if (st == null)
        {
            st = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        }
        st.fontSize = Mathf.RoundToInt(h * 0.026f);
        st.normal.textColor = new Color(0.95f, 0.92f, 0.75f);
        GUI.Label(new Rect(0, h * 0.62f, w, h * 0.04f), gun, st);
    }
}
