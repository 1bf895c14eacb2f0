using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DordaLin;

/// <summary>Drivable vehicle: rider seats, wheel or track physics on WheelColliders, an optional
/// gun turret and helicopter flight - each model wheel is driven by its own WheelCollider.</summary>
public class WECar : WEVehicle
{
    public string KindName = "M1114";
    public new WEVehKind Kind;
    public WEBrain DriverBrain;
    public bool Puppet;
    public float LastUsed;
    public float Health = 100f;

    readonly List<WheelCollider> wc = new List<WheelCollider>();
    readonly List<Transform> wheelPivot = new List<Transform>();
    readonly List<float> steerK = new List<float>();
    readonly List<float> spin = new List<float>();
    readonly List<int[]> axles = new List<int[]>();
    readonly List<float> wheelR = new List<float>();
    readonly List<Renderer> tracks = new List<Renderer>();
    float radius = 0.45f;
    float massK = 1f;                       // mass vs the 2600kg reference - braking/forces scale with it
    Vector3 boxCentre = new Vector3(0, 1, 0), boxSize = new Vector3(2.4f, 2f, 5f);
    public Vector3 CentreLocal = new Vector3(0, 1.2f, 0);
    const float BaseBrake = 6000f;          // scaled by massK
    Rigidbody rb;
    float steerNow, throttle, steerIn;
    bool brakeIn;
    public bool Testing;                    // automated test driver (TestDrive) - controls stay live without a driver
    Vector3 seatLocal, exitLocal;            // driver seat local + door exit local
    Vector3 lastPos;
    float flippedFor;
    float stuckFor;
    Bounds bodyBounds;
    float bodyBottom;
    float exitGuardUntil;
    float nextIgnoreScan;
    float blastAt = -10f;
    WEBrain lastHitBy;
    readonly List<KeyValuePair<Collider, float>> pendingRestore = new List<KeyValuePair<Collider, float>>();

    /// <summary>
    /// Checks t itself and then each parent up to the root.
    /// </summary>
    static bool Under(Transform t, string name) { for (; t; t = t.parent) if (t.name == name) return true; return false; }

    // seat 0 is the driver; on armed vehicles seat 1 is the gunner at the turret
    public const int GunnerSeat = 1;
    public Vector3 SeatWorld { get { return transform.TransformPoint(seatLocal); } }
    public Vector3 DriverSeatLocal { get { return seatLocal; } }
    public Vector3 DoorWorld { get { return transform.TransformPoint(exitLocal); } }
    public float SpeedKmh { get { return rb ? rb.velocity.magnitude * 3.6f : 0f; } }
    public int SeatCount { get { return seat.Length; } }
    /// <summary>
    /// Armed also needs the turret node to have been found.
    /// </summary>
    public bool Armed { get { return Kind != null && Kind.Armed && yawT; } }

    /// <summary>Spawn a vehicle of the given kind for a team.
    /// Pass <paramref name="puppet"/> for a network replica - kinematic body, no wheel colliders,
    /// no navmesh obstacle; it holds the pose the host sends.</summary>
    public static WECar Spawn(string kind, Vector3 at, Quaternion rot, int team, bool puppet)
    {
        WEVehKind k = WEVehKind.Get(kind);
        GameObject tpl = WEModels.Get(k.ModelFor(team));
        // A missing model spawns nothing.
        if (!tpl) return null;

        GameObject go = new GameObject("WE car " + k.Id);
        // The object stays inactive while it is built, so OnEnable registers the car in All and
        // Cars only once it is complete.
        go.SetActive(false);
        // Only the heading of the given rotation is kept, so the car always starts upright.
        go.transform.SetPositionAndRotation(at, Quaternion.Euler(0, rot.eulerAngles.y, 0));
        WECar car = go.AddComponent<WECar>();
        car.KindName = k.Id;
        car.Kind = k;
        car.Team = team;
        car.Puppet = puppet;
        car.LastUsed = Time.time;
        // one seat per configured place, at least the driver's
        car.seat = new Slot[Mathf.Max(1, k.Seats)];
        for (int i = 0; i < car.seat.Length; i++) car.seat[i] = new Slot();
        car.BuildFrom(tpl);

        // host vehicles are carved out of the navmesh so AI paths route around them
        if (!puppet)
        {
            // The obstacle carves only after 1s at rest and carves again after moving 0.5 m; the
            // box is padded 0.15 m per side in x and z.
            var ob = go.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            ob.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            ob.center = car.boxCentre; ob.size = car.boxSize + new Vector3(0.3f, 0, 0.3f);
            ob.carving = true; ob.carveOnlyStationary = true;
            ob.carvingMoveThreshold = 0.5f; ob.carvingTimeToStationary = 1f;
        }
        go.SetActive(true);
        return car;
    }

    void BuildFrom(GameObject tpl)
    {
        WEVehKind k = Kind;
        // The mass ratio against 2600 kg: a 5200 kg kind gets massK 2, which doubles braking,
        // downforce and the anti-roll force.
        massK = k.Mass / 2600f;
        WEModelInfo info = tpl.GetComponent<WEModelInfo>();

        // fit the model to the configured wheelbase: the whole model scales so its wheel span
        // matches, and the wheel radius is clamped to the kind's range
        float fitScale = info && info.WheelSpanZ > 0.1f && k.Wheelbase > 0.1f ? k.Wheelbase / info.WheelSpanZ : 1f;
        // Without model info the radius is 0.45 m and the model is not scaled.
        radius = info ? Mathf.Clamp(info.WheelRadius * fitScale, k.RadiusMin, k.RadiusMax) : 0.45f;

        // build the visual and split it: wheels become driven pivots, turret/rotor parts stay
        // purely visual, everything else makes up the solid body box
        GameObject model = Object.Instantiate(tpl, transform, false);
        model.name = "WE model";
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one * fitScale;
        // sit the scaled model on its wheels, with the wheel centroid over the origin
        Vector3 wc0 = info ? info.WheelCentroid * fitScale : Vector3.zero;
        // This centres the wheels over the origin and raises them so their centres sit one radius
        // above the car's origin. A wheel centroid at y 0.3 with radius 0.45 lifts the model by
        // 0.15.
        model.transform.localPosition = new Vector3(-wc0.x, radius - wc0.y, -wc0.z);
        // The instance drops its copies of the template's model info; only the template is read
        // for it.
        foreach (WEModelInfo x in model.GetComponentsInChildren<WEModelInfo>(true)) Object.Destroy(x);

        var wheelObjs = new List<List<Renderer>>();
        var wheelLocal = new List<Vector3>();               // per wheel-assembly centroid, car-local
        // the body box: wheels and turret/rotor parts are left out
        Bounds boxB = new Bounds(Vector3.up * 1.2f, Vector3.zero); bool box = false;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            // "WE shell" renderers count toward neither the wheels nor the body box.
            if (r.name == "WE shell") continue;
            Vector3 c = transform.InverseTransformPoint(r.bounds.center);
            bool visual = Under(r.transform, "TurretPitch") || Under(r.transform, "Rotor_Main") || Under(r.transform, "Rotor_Tail")
                || (k.Id == "BTR80" && Under(r.transform, "Turret"));
            if (r.name.StartsWith("Track_")) tracks.Add(r);   // scrolled by TrackTick
            if (visual)
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            else
            {
                // A helicopter's wheel meshes fall into the body box instead of becoming pivots.
                if (r.name.IndexOf("Wheel", System.StringComparison.OrdinalIgnoreCase) >= 0 && !k.Heli)
                {
                    // a model wheel is often several meshes - those close together share one pivot
                    int wi = -1;
                    // Meshes within 0.6 radius (0.27 m at radius 0.45) of a group's first mesh
                    // join that group; the first match wins.
                    for (int i = 0; i < wheelLocal.Count; i++) if ((wheelLocal[i] - c).magnitude < radius * 0.6f) { wi = i; break; }
                    if (wi < 0) { wheelObjs.Add(new List<Renderer>()); wheelLocal.Add(c); wi = wheelObjs.Count - 1; }
                    wheelObjs[wi].Add(r);
                }
                else
                {
                    // Car-space size of the world bounds; rotated or mirrored parts can give
                    // negative axes, which the next line makes positive.
                    Bounds bw = new Bounds(c, transform.InverseTransformVector(r.bounds.size));
                    bw.size = new Vector3(Mathf.Abs(bw.size.x), Mathf.Abs(bw.size.y), Mathf.Abs(bw.size.z));   // mirrored transforms give negative sizes, which break Encapsulate
                    if (!box) { boxB = bw; box = true; }
                    else boxB.Encapsulate(bw);
                }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }
        // Used when every renderer was a wheel, turret or rotor part.
        if (!box) boxB = new Bounds(new Vector3(0, 1.3f, 0), new Vector3(2.1f, 1.4f, 4.8f));

        // no wheels found in the model - four synthetic ones at the wheelbase ends
        if (wheelObjs.Count == 0 && !k.Heli)
        {
            // Synthetic wheels sit just inside the body side, at least 0.7 m out: extents 1.1 with
            // radius 0.45 gives 1.1 - 0.1575 = 0.94 m.
            float xOff = Mathf.Max(0.7f, boxB.extents.x - radius * 0.35f);
            for (int i = 0; i < 4; i++)
            {
                wheelObjs.Add(new List<Renderer>());
                // Order: left front, right front, left rear, right rear.
                wheelLocal.Add(new Vector3(i % 2 == 0 ? -xOff : xOff, radius,
                    i < 2 ? k.Wheelbase * 0.5f : -k.Wheelbase * 0.5f));
            }
        }

        // each wheel gets a pivot at its centroid so the render and the driven WheelCollider stay
        // in lockstep; wheels toward the front steer (not on tracked hulls)
        float minZ = float.MaxValue, maxZ = float.MinValue, groundY = float.MaxValue;
        foreach (var wl in wheelLocal) { minZ = Mathf.Min(minZ, wl.z); maxZ = Mathf.Max(maxZ, wl.z); groundY = Mathf.Min(groundY, wl.y); }
        // The 0.5 floor keeps the steer share finite when all wheels share one z.
        float zMid = (minZ + maxZ) * 0.5f, zHalf = Mathf.Max(0.5f, (maxZ - minZ) * 0.5f);
        int nW = wheelObjs.Count;
        // A helicopter with no wheels gives nW 0; the division yields infinity, but the loop below
        // then never runs.
        float perWheelMass = k.Mass / nW;
        for (int i = 0; i < nW; i++)
        {
            Vector3 local = wheelLocal[i];
            if (wheelObjs[i].Count > 0)
            {
                Vector3 cs = Vector3.zero;
                foreach (var r in wheelObjs[i]) cs += transform.InverseTransformPoint(r.bounds.center);
                local = cs / wheelObjs[i].Count;
            }
            // The share is 0 at the middle of the wheelbase and 1 at the front-most wheel, and
            // rear wheels clamp to 0. For wheels at z = +1.6 and -1.6, zMid is 0 and zHalf is 1.6,
            // so the front pair steers fully and the rear not at all; shares up to 0.2 are dropped
            // so that middle axles stay straight.
            float shareK = Mathf.Clamp01((local.z - zMid) / zHalf);
            steerK.Add(shareK > 0.2f && !k.Tracked ? shareK : 0f);
            float wr = radius;
            if (wheelObjs[i].Count > 0)
            {
                Bounds b2 = wheelObjs[i][0].bounds;
                foreach (var r in wheelObjs[i]) b2.Encapsulate(r.bounds);
                // Per-wheel radius from its mesh bounds, clamped to 0.12 to 0.8 m; tracked
                // colliders and the spin of colliderless wheels use it.
                wr = Mathf.Clamp(b2.extents.y, 0.12f, 0.8f);
            }
            wheelR.Add(wr);
            spin.Add(0f);

            Transform piv = new GameObject("WE wheel " + i).transform;
            piv.SetParent(transform, false);
            piv.localPosition = local;                      // wheel centre in car space (at rest height)
            foreach (var r in wheelObjs[i]) r.transform.SetParent(piv, true);
            wheelPivot.Add(piv);

            WheelCollider wcol = null;
            // tracked hulls only get colliders on their lowest road wheels
            bool floorRun = !k.Tracked || local.y <= groundY + 0.15f;
            if (!Puppet && floorRun)
            {
                var wgo = new GameObject("WE wheel collider " + i);
                wgo.transform.SetParent(transform, false);
                // The collider sits 0.12 m above the wheel centre.
                wgo.transform.localPosition = local + Vector3.up * 0.12f;
                wcol = wgo.AddComponent<WheelCollider>();
                // Road wheels of tracked hulls each get their own radius plus 0.04 m, while
                // wheeled kinds share the fitted radius.
                wcol.radius = k.Tracked ? wr + 0.04f : radius;
                // suspension scales with the vehicle's mass
                wcol.mass = 45f * Mathf.Sqrt(massK);
                wcol.suspensionDistance = massK > 2f ? 0.32f : 0.28f;   // heavier vehicles get more travel
                wcol.forceAppPointDistance = 0.25f;
                wcol.wheelDampingRate = 0.6f * Mathf.Sqrt(massK);
                // 2600 kg on four wheels gives 650 kg per wheel: spring 52000, damper 5200.
                var sp = wcol.suspensionSpring; sp.spring = 80f * perWheelMass; sp.damper = 8f * perWheelMass; sp.targetPosition = 0.45f;
                wcol.suspensionSpring = sp;
                var f = wcol.forwardFriction; f.stiffness = 1.6f; wcol.forwardFriction = f;
                var s = wcol.sidewaysFriction; s.stiffness = k.Tracked ? 1.1f : 1.8f; wcol.sidewaysFriction = s;
            }
            // A null entry is added for every wheel without a collider (puppets, upper road wheels
            // of tracked hulls), so wc stays index-aligned with wheelPivot, steerK, spin and
            // wheelR; every reader checks for null.
            wc.Add(wcol);
        }
        // pair wheels into axles: close in Z, opposite sides in X, left wheel first
        {
            // Greedy pairing uses each wheel at most once; a wheel without a partner gets no
            // anti-roll.
            bool[] done = new bool[nW];
            for (int i = 0; i < nW; i++)
            {
                if (done[i]) continue;
                for (int j = i + 1; j < nW; j++)
                {
                    if (done[j]) continue;
                    // Pairs must lie within 0.4 m in z. Mathf.Sign(0) is 1, so a wheel on the
                    // centreline counts as right-side.
                    if (Mathf.Abs(wheelPivot[i].localPosition.z - wheelPivot[j].localPosition.z) < 0.4f
                        && Mathf.Sign(wheelPivot[i].localPosition.x) != Mathf.Sign(wheelPivot[j].localPosition.x))
                    { done[i] = done[j] = true; axles.Add(wheelPivot[i].localPosition.x < 0 ? new[] { i, j } : new[] { j, i }); break; }
                }
            }
        }

        // solid box: floor above the wheels, top from the body (wheels/turrets excluded);
        // the hull rides on the suspension and stands when flipped
        float r0 = radius * 1.15f;
        BoxCollider bc = gameObject.AddComponent<BoxCollider>();
        // The box floor is 1.15 radius up. With radius 0.45 and a body top of 2.2 it spans 0.5175
        // to 2.2: centre y 1.36, height 1.68, never under 0.6.
        bc.center = new Vector3(boxB.center.x, (r0 + boxB.max.y) * 0.5f, boxB.center.z);
        bc.size = new Vector3(boxB.size.x * 0.96f, Mathf.Max(0.6f, boxB.max.y - r0), boxB.size.z * 0.96f);
        // Minimum combine means the hull never grips harder than 0.35 or 0.4 against any surface.
        var pm = new PhysicMaterial("WE car") { dynamicFriction = 0.35f, staticFriction = 0.4f, frictionCombine = PhysicMaterialCombine.Minimum };
        bc.sharedMaterial = pm;
        // The box joins the vehicle's collider list, which the ignore and restore logic and the
        // ground rays check.
        colliders.Add(bc);
        boxCentre = bc.center; boxSize = bc.size;
        CentreLocal = bc.center;
        bodyBounds = boxB; bodyBottom = r0;

        // driver seat high on the left (driver side) at the window; door exit further left
        seatLocal = new Vector3(-boxB.extents.x * 0.42f, r0 + 0.35f,
            boxB.center.z + boxB.extents.z * (k.Seats > 5 ? 0.45f : 0.05f));
        // The exit sits 1.1 m outside the left side of the box, level with the seat.
        exitLocal = new Vector3(-boxB.extents.x - 1.1f, 0.1f, seatLocal.z);

        // armed kinds get their turret rigged; then the seats are placed
        BuildTurret(model.transform);
        // PlaceSeats reads Armed and pivotLocal, so it must run after BuildTurret has found the
        // turret nodes.
        PlaceSeats();
        if (k.Heli && !k.ModelFor(Team).StartsWith("test_mi8"))		// the test Mi-8 model gets no markings
        {
            // A marking failure is only logged; the body is still built below.
            try { HeliMarks(); }
            catch (System.Exception e) { Debug.LogWarning("[WE] marquages hélico : " + e.Message); }
        }

        rb = gameObject.AddComponent<Rigidbody>();
        rb.mass = k.Mass;
        rb.drag = 0.04f;
        rb.angularDrag = 0.6f;
        // A low centre of mass, radius + 0.25 up (0.7 m at radius 0.45) and 0.1 m forward, keeps
        // the car from rolling.
        rb.centerOfMass = new Vector3(0, radius + 0.25f, 0.1f);
        // Interpolation is left off where nothing is drawn smoothly from this body: puppets and a
        // dedicated server.
        rb.interpolation = Puppet ? RigidbodyInterpolation.None
            : WENet.Dedicated ? RigidbodyInterpolation.None : RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = Puppet ? CollisionDetectionMode.Discrete : CollisionDetectionMode.ContinuousDynamic;
        rb.isKinematic = Puppet;        // puppets follow the host's poses
        Body = rb;
        lastPos = transform.position;
    }

    protected override void Describe() { }
    protected override void Colliders() { }  // solid box + wheel colliders are built in BuildFrom
    protected override void Model(out Transform[] wheelModels, out Transform steering)
    {
        wheelModels = wheelPivot.ToArray();
        steering = null;
    }

    protected override void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
        if (!Cars.Contains(this)) Cars.Add(this);
    }
    protected override void OnDisable() { All.Remove(this); Cars.Remove(this); }
    /// <summary>
    /// Riders are put out so they are not left frozen.
    /// </summary>
    void OnDestroy() { All.Remove(this); Cars.Remove(this); EmptyAll(); }

    /// <summary>Drive inputs: throttle -1..1 (fwd/back), steer -1..1 (left/right), brake.</summary>
    public void Drive(float thr, float steer, bool brake)
    {
        throttle = Mathf.Clamp(thr, -1, 1); steerIn = Mathf.Clamp(steer, -1, 1);
        brakeIn = brake; LastUsed = Time.time;
    }

    protected override void FixedUpdate()
    {
        if (Puppet || !rb) return;
        WEVehKind k = Kind;
        // Due restores run before the ignore scan, and soldier parts stay ignored either way.
        if (pendingRestore.Count > 0) RestoreCollisions();
        // The scan runs once a second, so a newly spawned soldier can collide with the hull for up
        // to a second.
        if (Time.time >= nextIgnoreScan) { nextIgnoreScan = Time.time + 1; IgnoreSoldiers(); }
        // a recent blast is free to throw the hull; otherwise hops and spins are damped
        if (Time.time - blastAt > 1.5f)
        {
            // just after someone got out, or with nobody at the wheel: no hops, bleed speed and spin
            if (Time.time < exitGuardUntil || !DriverBrain)
            {
                Vector3 v = rb.velocity;
                // An upward speed above 2.5 m/s is cut to 0; horizontal motion is kept.
                if (v.y > 2.5f) { v.y = 0; rb.velocity = v; }
                // With nobody at the wheel, speed above 2 m/s loses 20% per physics step, but only
                // while a wheel was grounded on the last step.
                if (!DriverBrain && v.sqrMagnitude > 4f && WheelsDown > 0) rb.velocity = Vector3.Lerp(v, Vector3.zero, 0.2f);
                // A spin above 2 rad/s is halved each step.
                if (rb.angularVelocity.sqrMagnitude > 4f) rb.angularVelocity *= 0.5f;
            }
        }

        // nobody driving = keep it stopped on the suspension
        if ((!DriverBrain && !Testing) || Wrecked) { throttle = 0; steerIn = 0; brakeIn = true; }

        float fwdSpeed = Vector3.Dot(rb.velocity, transform.forward);
        float speed = Mathf.Abs(fwdSpeed);
        // steering lock narrows with speed
        float g = Mathf.Lerp(k.MaxSteer, 11f, Mathf.Clamp01(speed / 20f));
        // The wheels turn toward the target at 90 deg/s. The lock goes from MaxSteer at rest to 11
        // deg at 20 m/s and above, e.g. 35 -> 23 at 10 m/s.
        steerNow = Mathf.MoveTowards(steerNow, steerIn * g, 90f * Time.fixedDeltaTime);
        Steer = steerNow;

        float engine = 0f, brakeAll = 0f;
        float dBrake = BaseBrake * massK;
        // Throttle against motion faster than 0.6 m/s brakes first. Engine torque tapers linearly
        // to 35% at top speed, e.g. 0.675 of full at half top speed, and there is none above Top.
        if (throttle > 0.05f) { if (fwdSpeed < -0.6f) brakeAll = dBrake * throttle; else if (fwdSpeed < k.Top) engine = k.Torque * throttle * Mathf.Lerp(1f, 0.35f, fwdSpeed / k.Top); }
        else if (throttle < -0.05f) { if (fwdSpeed > 0.6f) brakeAll = dBrake * -throttle; else if (fwdSpeed > -k.Reverse) engine = k.Torque * 0.7f * throttle; }
        else brakeAll = brakeIn ? dBrake * 0.6f : 180f * massK;

        // helicopters fly by their own forces - the wheel loop and anti-roll are skipped
        if (k.Heli) { HeliFixed(); return; }

        // steer, drive and brake torque split over the wheel colliders
        int grounded = 0;
        // Only wheels with a collider share the torque; the minimum of 1 keeps the divisions below
        // finite.
        int axWheels = 0; foreach (var wcc in wc) if (wcc) axWheels++; axWheels = Mathf.Max(1, axWheels);
        for (int i = 0; i < wc.Count; i++)
        {
            WheelCollider w = wc[i];
            if (!w) continue;
            w.steerAngle = steerNow * steerK[i];
            if (k.Tracked)
            {
                // skid-steer: each side drives with throttle plus or minus steer
                float side = w.transform.localPosition.x < 0 ? 1f : -1f;
                // At speed steer adds only half; when nearly stopped it adds fully, so throttle 0
                // with steer 1 gives the left side +1 and the right side -1, a turn on the spot.
                float tv = Mathf.Clamp(throttle + steerIn * side * (Mathf.Abs(throttle) > 0.1f ? 0.5f : 1f), -1f, 1f);
                // Torque that opposes the current direction of travel is cut to 30%.
                w.motorTorque = k.Torque * tv / axWheels * (fwdSpeed * tv < 0 ? 0.3f : 1f);
                // Tracks hold a parking brake only while both inputs are idle.
                w.brakeTorque = (Mathf.Abs(throttle) < 0.05f && Mathf.Abs(steerIn) < 0.05f) ? dBrake * 0.6f / axWheels : 0f;
            }
            else
            {
                w.motorTorque = engine / axWheels;
                // Steering wheels take 1.2x and the others 0.8x of an even split of the brake
                // torque.
                w.brakeTorque = brakeAll * (steerK[i] > 0f ? 1.2f : 0.8f) / axWheels;      // weight transfer
            }
            if (w.isGrounded) grounded++;
        }
        // tracked hulls turn by a yaw-rate loop toward a target turn rate rather than by
        // track torque alone
        if (k.Tracked && grounded > 0)
        {
            // The target turn rate falls from 32 deg/s at rest to 16 deg/s at 12 m/s.
            float maxYaw = steerIn * Mathf.Lerp(32f, 16f, Mathf.Clamp01(speed / 12f)) * Mathf.Deg2Rad
                           * (fwdSpeed < -0.5f ? -1f : 1f);     // turn direction flips in reverse
            float wYaw = Vector3.Dot(rb.angularVelocity, transform.up);
            // Torque is proportional to the gap between the target and the current yaw rate,
            // scaled by mass so all hulls respond alike.
            rb.AddTorque(transform.up * (maxYaw - wYaw) * rb.mass * 3.5f, ForceMode.Force);
        }
        WheelsDown = grounded;
        // downforce grows with speed so the hull stays on the road over crests
        if (grounded > 0) rb.AddForce(-transform.up * rb.velocity.magnitude * 55f * massK);
        // anti-roll across each axle (tracked hulls ride on their bogies)
        if (!k.Tracked)
            foreach (var ax in axles) AntiRoll(ax[0], ax[1]);

        // stuck: throttle in, going nowhere for 5s -> lift it onto the road
        if (Mathf.Abs(throttle) > 0.3f && rb.velocity.magnitude < 0.4f) stuckFor += Time.fixedDeltaTime; else stuckFor = 0f;
        if (stuckFor > 5f)
        {
            stuckFor = 0f;
            // set it down on the ground a few metres back from where it stuck
            Vector3 fallback = transform.position - transform.forward * 5f * Mathf.Sign(throttle);
            Vector3 place = fallback;
            RaycastHit hit;
            if (Physics.Raycast(fallback + Vector3.up * 30f, Vector3.down, out hit, 60f, ~0,
                    QueryTriggerInteraction.Ignore) && !colliders.Contains(hit.collider))
                place.y = hit.point.y + 0.8f;
            // Set 0.8 m above the ground, upright, heading kept.
            transform.SetPositionAndRotation(place, Quaternion.Euler(0, transform.eulerAngles.y, 0));
            rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }
        // on its side or roof and nearly still for 3s -> set it back upright
        if (transform.up.y < 0.35f && rb.velocity.magnitude < 1.5f) flippedFor += Time.fixedDeltaTime; else flippedFor = 0f;
        if (flippedFor > 3f)
        {
            flippedFor = 0f;
            // Raised 1.2 m and set upright, heading kept.
            transform.SetPositionAndRotation(transform.position + Vector3.up * 1.2f,
                Quaternion.Euler(0, transform.eulerAngles.y, 0));
            rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>Anti-roll bar across one wheel pair, measured off each wheel's suspension
    /// compression: pushes the compressed side up and the other side down.</summary>
    void AntiRoll(int a, int b)
    {
        WheelCollider wa = wc[a], wb = wc[b];
        if (!wa || !wb) return;
        float ha = 1f, hb = 1f;
        WheelHit hit;
        bool ga = wa.GetGroundHit(out hit);
        // Suspension extension as a fraction of travel: 0 is fully compressed, 1 fully extended,
        // and a wheel off the ground counts as 1. With radius 0.45, travel 0.28 and contact 0.59
        // below the wheel centre, it gives (0.59 - 0.45) / 0.28 = 0.5.
        if (ga) ha = (-wa.transform.InverseTransformPoint(hit.point).y - wa.radius) / wa.suspensionDistance;
        bool gb = wb.GetGroundHit(out hit);
        if (gb) hb = (-wb.transform.InverseTransformPoint(hit.point).y - wb.radius) / wb.suspensionDistance;
        // The force is spread by 4 over the wheel count, which is at least 4. At 2600 kg with six
        // wheels and a 0.5 difference: 0.5 * 9000 * 1 * 4 / 6 = 3000 N.
        float arb = (ha - hb) * 9000f * massK * 4f / Mathf.Max(4, wc.Count);
        // When a is more extended, arb is positive, so a is pushed down and the compressed wheel b
        // is pushed up.
        if (ga) rb.AddForceAtPosition(wa.transform.up * -arb, wa.transform.position);
        if (gb) rb.AddForceAtPosition(wb.transform.up * arb, wb.transform.position);
    }

    protected override void Update()
    {
        // spin the tyres from road speed; steer only the leading wheels
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // Speed comes from the position change, so kinematic puppets spin their wheels too; the dt
        // floor avoids a division by zero.
        Vector3 vel = (transform.position - lastPos) / dt; lastPos = transform.position;
        float fwdSpeed = Vector3.Dot(vel, transform.forward);
        float steer = steerNow;
        // A puppet takes the host's steer and shows straight wheels when none has arrived.
        if (Puppet) { float puppetSteer; steer = WENet.SteerOf.TryGetValue(this, out puppetSteer) ? puppetSteer : 0f; }

        for (int i = 0; i < wheelPivot.Count; i++)
        {
            Transform piv = wheelPivot[i];
            if (!piv) continue;
            if (!Puppet && wc[i])
            {
                // follow the driven collider's wheel position; spin advances by its rpm
                Vector3 wp; Quaternion wrot; wc[i].GetWorldPose(out wp, out wrot);
                piv.position = wp;
                // rpm * 6 is degrees per second.
                spin[i] = (spin[i] + wc[i].rpm * 6f * dt) % 360f;
            }
            else
            {
                // Rolling spin is speed over radius, in degrees; the radius floor is 0.1 m.
                spin[i] = (spin[i] + fwdSpeed / Mathf.Max(0.1f, (wheelR.Count > i ? wheelR[i] : radius)) * Mathf.Rad2Deg * dt) % 360f;
            }
            // Steer is applied before spin, so a wheel spins about its steered axle.
            piv.localRotation = Quaternion.Euler(0, steer * steerK[i], 0) * Quaternion.Euler(spin[i], 0, 0);
        }
        if (tracks.Count > 0) TrackTick(fwdSpeed, dt);
        if (Kind != null && Kind.Heli) RotorTick(dt);           // main + tail rotors
        if (!Puppet) TurretTick(dt);                     // gunner follows while one is aboard
    }

    float trackL, trackR, lastYaw; const float treadTex = 0.25f;   // texture repeats per metre of track
    readonly List<Material> trackMats = new List<Material>();
    void TrackTick(float fwd, float dt)
    {
        if (WENet.Dedicated) return;					// a headless server renders nothing
        // Reading r.material makes a per-renderer copy; this is done once and then reused.
        if (trackMats.Count == 0) foreach (var r in tracks) trackMats.Add(r.material);
        // Heading change in rad/s; DeltaAngle handles the wrap, so 359 to 1 is +2 deg.
        float yaw = transform.eulerAngles.y, d = Mathf.DeltaAngle(lastYaw, yaw) / dt * Mathf.Deg2Rad;
        lastYaw = yaw;
        float arm = 1.4f;                               // half track gauge, metres
        trackL += (fwd + d * arm) * dt * treadTex;      // track speed = ground speed +/- turn
        trackR += (fwd - d * arm) * dt * treadTex;
        for (int i = 0; i < tracks.Count; i++)
            if (trackMats[i] && tracks[i])
                trackMats[i].mainTextureOffset = new Vector2(0,
                    -(tracks[i].name.EndsWith("_L") ? trackL : trackR));
    }

    void LateUpdate()
    {
        for (int i = 0; i < seat.Length; i++) if (seat[i].B) Hold(i);
    }

    // turret ----------------------------------------------------------------
    public const int MaxPerTeam = 4, MaxTotal = 8;
    public static readonly List<WECar> Cars = new List<WECar>();
    /// <summary>
    /// One buffer is shared by all cars; hits beyond 24 are dropped.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[24];
    /// <summary>
    /// RaycastNonAlloc returns hits in no set order, so Shoot sorts them by distance.
    /// </summary>
    class HitCmp : IComparer<RaycastHit> { public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); } public static readonly HitCmp I = new HitCmp(); }

    Transform yawT, pitchT;
    Quaternion yawBase, pitchBase;
    Vector3 muzzleInPitch, pivotLocal, gripInPitch;
    bool gripSet;
    public float TurretYaw, TurretPitch;
    Vector3 gunAim;
    bool gunAimOk, gunFire;
    float gunSeen, nextShot, reloadUntil;
    int ammo;

    // seats ---------------------------------------------------------------
    class Slot { public WEBrain B; public Vector3 Local, Exit; public readonly List<Pose> Rel = new List<Pose>(); public readonly List<Collider> Off = new List<Collider>(); public readonly List<Renderer> Hidden = new List<Renderer>(); }
    struct Pose { public Vector3 P; public Quaternion R; }
    Slot[] seat = new[] { new Slot(), new Slot(), new Slot(), new Slot() };      // replaced at spawn

    /// <summary>Lay out seat and exit spots: driver, gunner (armed kinds), then passengers;
    /// the Ural and bed vehicles have their own layouts.</summary>
    void PlaceSeats()
    {
        Vector3 seat0 = seatLocal, exit0 = exitLocal;
        float sx = Mathf.Abs(seat0.x), ex = Mathf.Abs(exit0.x);
        var spots = new List<Vector3[]>();
        spots.Add(new[] { seat0, exit0 });
        if (Armed)
        {
            // The gunner sits 1.25 m below the turret pivot, but never lower than the driver.
            Vector3 gun = new Vector3(pivotLocal.x, Mathf.Max(seat0.y, pivotLocal.y - 1.25f), pivotLocal.z);
            spots.Add(new[] { gun, new Vector3(ex, exit0.y, gun.z) });
        }
        int count = seat.Length;
        if (count <= 5)
        {
            spots.Add(new[] { new Vector3(sx, seat0.y, seat0.z), new Vector3(ex, exit0.y, exit0.z) });
            spots.Add(new[] { new Vector3(-sx, seat0.y + 0.05f, seat0.z - 1.15f), new Vector3(-ex, exit0.y, exit0.z - 1.15f) });
            spots.Add(new[] { new Vector3(sx, seat0.y + 0.05f, seat0.z - 1.15f), new Vector3(ex, exit0.y, exit0.z - 1.15f) });
        }
        else
        {
            spots.Add(new[] { new Vector3(sx, seat0.y, seat0.z), new Vector3(ex, exit0.y, exit0.z) });
            // rows of two benches down the body
            float z0 = bodyBounds.center.z - 0.2f;
            // Benches stand 0.55 m either side of the centre and 1 m apart, for up to 6 rows,
            // stopping once there are more than count + 2 spots.
            for (int row = 0; spots.Count < count + 2 && row < 6; row++)
                for (int side = -1; side <= 1; side += 2)
                    spots.Add(new[] { new Vector3(side * 0.55f, seat0.y, z0 - row * 1f), new Vector3(side * ex, exit0.y, z0 - row * 1f) });
        }
        // This layout replaces all spots, the gunner's included.
        if (Kind != null && Kind.Id == "Ural")
        {
            // two in the cab, the rest on the side benches of the cargo bed, getting out at the back
            Bounds bb = bodyBounds;
            float len = bb.size.z, ht = bb.size.y;
            float cabZ = bb.max.z - len * 0.17f - 0.5f;
            float cabY = bb.min.y + ht * 0.52f;
            float bedZ = bb.max.z - len * 0.42f;
            float bedY = bb.min.y + ht * 0.6f;
            float benchX = Mathf.Max(0.3f, bb.extents.x - 0.28f);
            float outX = bb.extents.x + 0.8f;
            spots.Clear();
            spots.Add(new[] { new Vector3(bb.center.x - 0.36f, cabY, cabZ), new Vector3(bb.center.x - outX, exit0.y, cabZ) });
            spots.Add(new[] { new Vector3(bb.center.x + 0.36f, cabY, cabZ), new Vector3(bb.center.x + outX, exit0.y, cabZ) });
            for (int row = 0; row < 5; row++)
            {
                float z = bedZ - 0.35f - row * 0.55f;
                // Bed riders get out 0.8 m behind the rear of the body.
                spots.Add(new[] { new Vector3(bb.center.x - benchX, bedY, z), new Vector3(bb.center.x - outX, exit0.y, bb.min.z - 0.8f) });
                spots.Add(new[] { new Vector3(bb.center.x + benchX, bedY, z), new Vector3(bb.center.x + outX, exit0.y, bb.min.z - 0.8f) });
            }
            // nodes named "WE seat <n>" in the model override seat n
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("WE seat ")) continue;
                string[] parts = t.name.Split(' ');
                int n;
                if (parts.Length >= 3 && int.TryParse(parts[2], out n) && n >= 0 && n < spots.Count)
                    spots[n][0] = transform.InverseTransformPoint(t.position);
            }
        }
        // Keeps the first three spots and puts the last two at the back.
        if (Kind != null && Kind.Bed && spots.Count >= 4)
        {
            // the last two ride in the bed at the back
            float bedY = bodyBounds.min.y + bodyBounds.size.y * 0.47f;
            float bedZ = bodyBounds.min.z + 0.85f;
            while (spots.Count > 3) spots.RemoveAt(spots.Count - 1);
            spots.Add(new[] { new Vector3(-0.45f, bedY + 0.95f, bedZ), new Vector3(-ex, exit0.y, bedZ - 1.2f) });
            spots.Add(new[] { new Vector3(0.45f, bedY + 0.95f, bedZ + 0.1f), new Vector3(ex, exit0.y, bedZ - 1.2f) });
        }
        for (int i = 0; i < count; i++)
        {
            // Extra seats beyond the spots share the last spot.
            Vector3[] s = spots[Mathf.Min(i, spots.Count - 1)];
            seat[i].Local = s[0];
            seat[i].Exit = s[1];
        }
    }

    public WEBrain SeatBrain(int i) { return i >= 0 && i < seat.Length ? seat[i].B : null; }
    public new int Riders { get { int n = 0; for (int i = 0; i < seat.Length; i++) if (seat[i].B) n++; return n; } }
    public int SeatOf(WEBrain b) { if (b) for (int i = 0; i < seat.Length; i++) if (seat[i].B == b) return i; return -1; }
    /// <summary>Is the rider in this seat drawn? Never for the possessed soldier; otherwise only
    /// the kind's visible seats.</summary>
    public bool SeatVisible(int i)
    {
        if (i >= 0 && i < seat.Length && seat[i].B && WEBattle.Instance
            && WEBattle.Instance.Possessed == seat[i].B) return false;
        if (Kind == null || Kind.Visible == null) return false;
        foreach (int v in Kind.Visible) if (v == i) return true;
        return false;
    }
    public bool SeatVisibleAt(Vector3 world) { return SeatVisible(SeatNear(transform.InverseTransformPoint(world))); }
    /// <summary>Nearest seat station to a car-local point, within fitting range, -1 if none.</summary>
    public int SeatNear(Vector3 local)
    {
        // A driver seat at exactly the car origin means the seats have not been placed yet; the
        // same check guards GetIn, SeatLocal and HostInput.
        if (seat[0].Local == Vector3.zero) PlaceSeats();
        // Stations farther than 1.2 m do not count.
        int best = -1; float d = 1.2f;
        for (int i = 0; i < seat.Length; i++)
        {
            float dd = (seat[i].Local - local).magnitude;
            if (dd < d) { d = dd; best = i; }
        }
        return best;
    }

    /// <summary>The running car this brain rides, if any.</summary>
    public static WECar CarOf(WEBrain b)
    {
        if (!b) return null;
        foreach (var c in Cars) if (c && c.SeatOf(b) >= 0) return c;
        return null;
    }

    /// <summary>Put this brain on a seat (-1 = the first free one; a player on an armed
    /// vehicle takes the gun seat only when nothing else is free).</summary>
    public bool GetIn(WEBrain b, int want = -1)
    {
        if (Puppet || Wrecked || !b || !b.Alive || !b.Body || !b.Body.Body || SeatOf(b) >= 0) return false;
        if (seat[0].Local == Vector3.zero) PlaceSeats();
        int i = want;
        if (i < 0 || i >= seat.Length || seat[i].B)
        {
            i = -1;
            // A player on an armed vehicle is kept off the gun seat while any other seat is free.
            bool crewGun = b.PlayerControlled && Armed && 1 < seat.Length;
            for (int j = 0; j < seat.Length; j++)
            { if (seat[j].B) continue; if (crewGun && j == GunnerSeat) continue; i = j; break; }
            if (i < 0 && crewGun && !seat[GunnerSeat].B) i = GunnerSeat;
        }
        if (i < 0) return false;
        WESkeleton s = b.Body.Body;
        if (!s.Pelvis) return false;
        WEGun boarding = b.Body.Rifle;
        // A failed stow does not stop boarding.
        if (boarding && boarding.Held && !boarding.Stowed) { try { boarding.Stow(); } catch { } }
        // The body is frozen before its pose is captured.
        b.Body.Freeze();
        Slot f = seat[i];
        f.Off.Clear();
        f.Rel.Clear();
        Transform pelvis = s.Pelvis.transform;
        // move the body so its pelvis (upright, same heading) sits on the seat
        Matrix4x4 seatW = Matrix4x4.TRS(transform.TransformPoint(f.Local), transform.rotation, Vector3.one);
        Matrix4x4 pelvW = Matrix4x4.TRS(pelvis.position, Quaternion.Euler(0, pelvis.eulerAngles.y, 0), Vector3.one);
        // M maps the pelvis's upright, same-heading frame onto the seat frame, so the body keeps
        // its lean relative to that frame but takes the car's heading.
        Matrix4x4 M = seatW * pelvW.inverse;
        Matrix4x4 w2l = transform.worldToLocalMatrix;

        // the rider's colliders (body, skeleton, rifle) ignore the hull and are switched off while seated
        List<Collider> mine = new List<Collider>(b.GetComponentsInChildren<Collider>(true));
        mine.AddRange(s.GetComponentsInChildren<Collider>(true));
        if (boarding) mine.AddRange(boarding.GetComponentsInChildren<Collider>(true));
        foreach (WEBone pt in s.Parts) if (pt && pt.Shape) mine.Add(pt.Shape);
        foreach (Collider col in mine)
            if (col && !(col is WheelCollider))
            {
                foreach (Collider own in colliders)
                    if (own) Physics.IgnoreCollision(col, own, true);
                // Off holds only the colliders this call switched off, so GetOut re-enables
                // exactly those and leaves colliders that were already off alone.
                if (col.enabled && !f.Off.Contains(col)) { col.enabled = false; f.Off.Add(col); }
            }
        // each body part's seated pose in car space, pinned every frame by Hold
        foreach (WEBone pt in s.Parts)
        {
            // A missing part still gets an empty pose, so Rel stays index-aligned with Parts; Hold
            // skips null parts.
            if (!pt) { f.Rel.Add(new Pose()); continue; }
            Vector3 wp = M.MultiplyPoint3x4(pt.transform.position);
            Quaternion wr = M.rotation * pt.transform.rotation;
            // Poses are kept in car space, so Hold carries the rider along as the car moves and
            // turns.
            f.Rel.Add(new Pose { P = w2l.MultiplyPoint3x4(wp), R = Quaternion.Inverse(transform.rotation) * wr });
        }

        // riders in hidden seats, and the possessed soldier, are not drawn
        f.Hidden.Clear();
        // A dedicated server hides nothing.
        if (!WENet.Dedicated && (!SeatVisible(i) || (WEBattle.Instance && WEBattle.Instance.Possessed == b)))
        {
            List<Renderer> rs = new List<Renderer>(b.GetComponentsInChildren<Renderer>(true));
            WESkin sk = WESkin.Of(s);
            if (sk) rs.AddRange(sk.GetComponentsInChildren<Renderer>(true));
            if (boarding) rs.AddRange(boarding.GetComponentsInChildren<Renderer>(true));
            foreach (Renderer r in rs)
                if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; f.Hidden.Add(r); }
        }

        f.B = b;
        if (i == 0) DriverBrain = b;
        LastUsed = Time.time;
        // Pinned at once, so the rider never shows a frame at the old spot.
        Hold(i);
        return true;
    }

    void Hold(int i)
    {
        Slot f = seat[i];
        WEBrain b = f.B;
        // A rider who died or lost a body is put out here; LateUpdate calls Hold on every occupied
        // seat each frame.
        if (!b || !b.Body || !b.Body.Body || !b.Alive) { GetOut(i); return; }
        var parts = b.Body.Body.Parts;
        for (int j = 0; j < parts.Count && j < f.Rel.Count; j++)
        {
            WEBone part = parts[j];
            if (!part) continue;
            part.transform.SetPositionAndRotation(transform.TransformPoint(f.Rel[j].P), transform.rotation * f.Rel[j].R);
        }
        // renderers that appeared since boarding (new skin, gear) are hidden now and then too
        if (!WENet.Dedicated && !SeatVisible(i) && (Time.frameCount + i) % 20 == 0)
        {
            WESkin sk = WESkin.Of(b.Body.Body);
            foreach (var r0 in b.GetComponentsInChildren<Renderer>(true))
                if (r0 && !r0.forceRenderingOff) { r0.forceRenderingOff = true; f.Hidden.Add(r0); }
            if (sk)
                foreach (var r in sk.GetComponentsInChildren<Renderer>(true))
                    if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; f.Hidden.Add(r); }
        }
    }

    public void GetOut() { GetOut(0); }
    public void GetOut(WEBrain b) { int i = SeatOf(b); if (i >= 0) GetOut(i); }
    public void GetOut(int i)
    {
        Slot f = seat[i];
        WEBrain b = f.B;
        // The seat is freed before the body checks, so it is released even when the rider's body
        // is gone.
        f.B = null;
        foreach (Renderer r in f.Hidden) if (r) r.forceRenderingOff = false;
        f.Hidden.Clear();
        // Without a driver the car holds its brake until the next driver.
        if (i == 0) { DriverBrain = null; throttle = 0; steerIn = 0; brakeIn = true; }
        if (i == 1) gunFire = false;
        // Without a body there is nothing to put down at the door, so the switched-off colliders
        // are dropped without being re-enabled.
        if (!b || !b.Body || !b.Body.Body) { f.Off.Clear(); return; }

        // the seat's exit spot, dropped onto the ground there
        Vector3 exitW = transform.TransformPoint(f.Exit);
        RaycastHit g;
        // Finds ground from 3 m above to 5 m below the exit. When the nearest hit is the car's own
        // collider, the exit height is kept.
        if (Physics.Raycast(exitW + Vector3.up * 3f, Vector3.down, out g, 8f, ~0, QueryTriggerInteraction.Ignore) && !colliders.Contains(g.collider))
            exitW.y = g.point.y;

        WESkeleton s = b.Body.Body;
        Transform pelvis = s.Pelvis ? s.Pelvis.transform : null;
        if (pelvis)
        {
            // move the whole body to the exit, facing away from the car's side
            float gy = 1f;
            // Left-side exits face 90 deg left of the car's heading, right-side exits 90 deg
            // right.
            float yaw = transform.eulerAngles.y + (f.Exit.x < 0 ? -90f : 90f);
            // The pelvis is set 1 m above the ground at the exit.
            Matrix4x4 g1 = Matrix4x4.TRS(exitW + Vector3.up * gy, Quaternion.Euler(0, yaw, 0), Vector3.one);
            Matrix4x4 p1 = Matrix4x4.TRS(pelvis.position, Quaternion.Euler(0, pelvis.eulerAngles.y, 0), Vector3.one);
            Matrix4x4 d = g1 * p1.inverse;
            foreach (WEBone part in s.Parts)
            {
                if (!part) continue;
                part.transform.SetPositionAndRotation(d.MultiplyPoint3x4(part.transform.position), d.rotation * part.transform.rotation);
                // Rigidbody poses are set too, so the physics starts from the new spot.
                if (part.Body) { part.Body.position = part.transform.position; part.Body.rotation = part.transform.rotation; }
            }
        }
        Physics.SyncTransforms();       // settle the body at the door before re-enabling its colliders
        // Colliders are enabled again at once, but collisions with the hull stay ignored until
        // RestoreCollisions finds them clear of it after 1.5s.
        foreach (Collider col in f.Off) if (col) { col.enabled = true; pendingRestore.Add(new KeyValuePair<Collider, float>(col, Time.time + 1.5f)); }
        f.Off.Clear();
        // For 2.5s the car's hops and spins are damped in FixedUpdate.
        exitGuardUntil = Time.time + 2.5f;
        b.Body.Unfreeze();
        // Velocities are cleared after Unfreeze so that parts do not keep motion from before
        // boarding.
        foreach (WEBone part in s.Parts) if (part && part.Body) { part.Body.velocity = Vector3.zero; part.Body.angularVelocity = Vector3.zero; }
        WEGun g2 = b.Body.Rifle;
        if (g2 && g2.Stowed) { try { g2.Unstow(); } catch { } }
        // Only the host hands a soldier leaving a helicopter to WEChute.
        if (Kind != null && Kind.Heli && !Puppet) WEChute.OnHeliExit(b, exitW);
    }

    void EmptyAll()     // unfreeze everything (destroyed/despawned while occupied)
    {
        for (int i = 0; i < seat.Length; i++) if (seat[i].B) GetOut(i);
    }

    public int Ammo { get { return ammo; } }
    public bool Reloading { get { return Time.time < reloadUntil; } }

    /// <summary>Find a named node anywhere below t (t included).</summary>
    static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++) { Transform f = Find(t.GetChild(i), name); if (f) return f; }
        return null;
    }

    void BuildTurret(Transform model)
    {
        WEVehKind k = Kind;
        if (k == null || !k.Armed) return;
        // Without the yaw node, Armed is false and ammo stays 0, so the vehicle acts as unarmed.
        yawT = Find(model, k.YawNode);
        if (!yawT) { Debug.LogWarning("[WE] véhicule " + k.Id + " : tourelle « " + k.YawNode + " » introuvable"); return; }
        // rest poses, turn axes in car space (the nodes' own Euler axes include the model's 90 X fixup, so use the world-derived car-space axis instead)
        pitchT = string.IsNullOrEmpty(k.PitchNode) ? null : Find(yawT, k.PitchNode);
        yawBase = yawT.localRotation;
        yawAxis = yawT.parent ? Quaternion.Inverse(yawT.parent.rotation) * transform.up : Vector3.up;
        pivotLocal = transform.InverseTransformPoint(yawT.position);
        if (pitchT)
        {
            pitchBase = pitchT.localRotation;
            pitchAxis = pitchT.parent ? Quaternion.Inverse(pitchT.parent.rotation) * transform.right : Vector3.right;
            // With a pitch node, the pivot moves to it.
            pivotLocal = transform.InverseTransformPoint(pitchT.position);
            // muzzle at the front end of the gun meshes, in car space
            Bounds gunB = new Bounds(Vector3.zero, Vector3.zero); bool have = false;
            foreach (MeshFilter mf in pitchT.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // The 8 corners of each gun mesh's bounds, in car space.
                for (int x = 0; x < 8; x++)
                {
                    Vector3 p = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((x & 1) == 0 ? -1 : 1, (x & 2) == 0 ? -1 : 1, (x & 4) == 0 ? -1 : 1));
                    Vector3 car = transform.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (!have) { gunB = new Bounds(car, Vector3.zero); have = true; }
                    else gunB.Encapsulate(car);
                }
            }
            // The muzzle is at the gun's front end, on the pivot's x, halfway between the gun
            // centre and the pivot in height; without meshes it is 1.2 m ahead.
            Vector3 muzzleLocal = have
                ? new Vector3(pivotLocal.x, Mathf.Lerp(gunB.center.y, pivotLocal.y, 0.5f), gunB.max.z)
                : pivotLocal + Vector3.forward * 1.2f;
            // Kept in pitch-node space so that it follows elevation.
            muzzleInPitch = pitchT.InverseTransformPoint(transform.TransformPoint(muzzleLocal));
            // grip: at the back end of the gun, same height band as the muzzle
            Vector3 gripLocal = have
                ? new Vector3(pivotLocal.x, Mathf.Lerp(gunB.center.y, pivotLocal.y, 0.5f), gunB.min.z)
                : pivotLocal - Vector3.forward * 0.5f;
            gripInPitch = pitchT.InverseTransformPoint(transform.TransformPoint(gripLocal));
            gripSet = true;
        }
        else muzzleInPitch = yawT.InverseTransformPoint(transform.TransformPoint(pivotLocal + Vector3.forward * 1.2f));
        ammo = k.Magazine;
    }

    /// <summary>Traverse/elevate the turret - yaw/pitch from car-front zero.</summary>
    public void SetTurret(float yaw, float pitch)
    {
        TurretYaw = yaw; TurretPitch = pitch;
        // The pitch angle is negated so that positive pitch raises the gun, matching GunDirWorld.
        if (yawT) yawT.localRotation = Quaternion.AngleAxis(yaw, yawAxis) * yawBase;
        if (pitchT) pitchT.localRotation = Quaternion.AngleAxis(-pitch, pitchAxis) * pitchBase;
    }
    public Vector3 TurretPivotWorld { get { return transform.TransformPoint(pivotLocal); } }
    /// <summary>World position of the gunner's grip at the back of the gun. Falls back to a
    /// point behind the pivot when the turret has no recorded grip.</summary>
    public Vector3 GripWorld
    {
        get
        {
            // Without a grip, 0.5 m behind the pivot along the gun.
            if (!gripSet || !pitchT) return TurretPivotWorld - GunDirWorld * 0.5f;
            return pitchT.TransformPoint(gripInPitch);
        }
    }
    public Vector3 SeatLocal(int i)
    {
        // the seats may not be placed yet
        if (seat[0].Local == Vector3.zero) PlaceSeats();
        // An out-of-range index returns the driver seat.
        return i < 0 || i >= seat.Length ? seat[0].Local : seat[i].Local;
    }
    public Bounds BodyBox { get { return bodyBounds; } }
    public float BodyFloor { get { return bodyBottom; } }
    public Vector3 MuzzleWorld
    {
        get
        {
            // An unarmed car returns its own position.
            if (!pitchT) return yawT ? yawT.TransformPoint(muzzleInPitch) : transform.position;
            return pitchT.TransformPoint(muzzleInPitch);
        }
    }
    /// <summary>
    /// Built from the stored angles rather than from the node transforms.
    /// </summary>
    public Vector3 GunDirWorld { get { return transform.rotation * (Quaternion.Euler(-TurretPitch, TurretYaw, 0) * Vector3.forward); } }

    /// <summary>The gunner's controls: world aim point and trigger.</summary>
    public void GunnerInput(Vector3 aimPoint, bool fire) { gunAimOk = aimPoint.sqrMagnitude > 1f; if (gunAimOk) gunAim = aimPoint; gunFire = fire; gunSeen = Time.time; LastUsed = Time.time; }

    void TurretTick(float dt)
    {
        if (!Armed) return;
        WEVehKind k = Kind;

        WEBrain gunner = SeatBrain(GunnerSeat);
        // Input older than 0.6s stops fire.
        if (!gunner || Time.time - gunSeen > 0.6f || Wrecked) gunFire = false;   // no gunner or stale input: hold fire
        // The turret only turns toward an aim point farther than 1 m from the world origin.
        if (gunner && gunAimOk && !Wrecked)
        {
            // turn toward the aim point at the traverse rate, pitch within the kind's limits
            Vector3 d = transform.InverseTransformDirection(gunAim - TurretPivotWorld);
            float wantYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float wantPitch = Mathf.Clamp(Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, k.MinPitch, k.MaxPitch);
            // Yaw turns at Traverse deg/s and pitch at 80% of that.
            float yaw = Mathf.MoveTowardsAngle(TurretYaw, wantYaw, k.Traverse * dt);
            float pitch = Mathf.MoveTowards(TurretPitch, wantPitch, k.Traverse * 0.8f * dt);
            // Wrapped to -180..180: 190 becomes -170.
            SetTurret(Mathf.Repeat(yaw + 180f, 360f) - 180f, pitch);
        }
        if (Time.time >= reloadUntil && ammo <= 0) ammo = k.Magazine;
        if (gunFire && ammo > 0 && Time.time >= nextShot && Time.time >= reloadUntil)
        {
            // 600 rpm gives a shot every 0.1s; the 60 rpm floor caps the gap at 1s.
            nextShot = Time.time + 60f / Mathf.Max(60f, k.Gun.Rpm);
            ammo--;
            // Firing the last round starts the reload.
            if (ammo <= 0) reloadUntil = Time.time + k.Reload;
            Shoot(gunner);
        }
    }

    /// <summary>Is this collider part of this car or of its crew? Shots pass through those.</summary>
    bool CrewCollider(Collider c)
    {
        // A null collider counts as crew and is passed.
        if (!c) return true;
        Transform t = c.transform;
        if (t.IsChildOf(transform)) return true;
        WEBone zone = WEShotQuery.ZoneOf(c);
        for (int i = 0; i < seat.Length; i++)
        {
            WEBrain b = seat[i].B;
            if (!b) continue;
            if (t.IsChildOf(b.transform)) return true;
            if (b.Body && (t.IsChildOf(b.Body.transform) || (zone && zone.Owner == b.Body.Body))) return true;
        }
        return false;
    }

    void Shoot(WEBrain gunner)
    {
        WEVehKind k = Kind;
        Vector3 from = MuzzleWorld;
        // Up to 0.3 deg of random spread on each axis.
        Vector3 dir = Quaternion.Euler(Random.Range(-0.30f, 0.30f), Random.Range(-0.30f, 0.30f), 0) * GunDirWorld;
        // Layer 2 (Ignore Raycast) is skipped; range 1500 m.
        int n = Physics.RaycastNonAlloc(from, dir, hits, 1500f, ~(1 << 2), QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, 0, n, HitCmp.I);

        if (k.Shell > 0f)
        {
            // heavy shell: skip the crew, stop at the first solid thing and burst there
            Vector3 burst = from + dir * 600f; bool stopped = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                // Hits closer than 1.5 m are ignored for shells.
                if (CrewCollider(h.collider) || h.distance < 1.5f) continue;
                // The burst is set 0.25 m in front of the surface.
                burst = h.point - dir * 0.25f; stopped = true;
                WECar victim = Of(h.collider);
                // Scenery or a puppet stops the shell without direct damage, but it still bursts.
                if (!victim || victim.Puppet) break;
                victim.Damage(k.Energy / 400f, gunner);
                break;
            }
            // Reported whether or not it hit.
            WENet.VehicleShot(from, dir, k.Gun.Id);
            if (stopped && WECombat.Instance)
            {
                try { WECombat.Instance.Detonate(burst, gunner && gunner.Body ? gunner.Body : null, k.Shell); }
                catch { }
            }
        }
        else
        {
            // bullet: the first non-crew hit takes it - a soldier's hit zone or a vehicle
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                if (CrewCollider(h.collider)) continue;
                WEBone zone = WEShotQuery.ZoneOf(h.collider);
                if (zone)
                {
                    try { if (WECombat.Instance) WECombat.Instance.Strike(gunner && gunner.Body ? gunner.Body : null, zone, h.point, h.normal, dir, k.Energy, true); } catch { }
                    break;
                }
                WECar victim = Of(h.collider);
                if (!victim || victim.Puppet) break;
                // Bullet damage is Energy / 2000 * 0.8, e.g. 1.6 for 4000.
                victim.Damage(k.Energy / 2000f * 0.8f, gunner);
                break;
            }
            WENet.VehicleShot(from, dir, k.Gun.Id);
        }
    }

    // helicopter --------------------------------------------------------------
    float rotor, heliAlt, heliPitch;
    bool heliDown;
    Transform rotorMain, rotorTail;
    Quaternion rmBase, rtBase;
    Vector3 rmAxis, rtAxis;
    float rmAng, rtAng;
    bool rotorInit;
    static Texture2D roundel, zed;

    public float RotorSpeed { get { return rotor; } }

    /// <summary>Climb: each press raises the held height by 10m (up to 150m); holding down
    /// lowers it.</summary>
    public void HeliClimb(bool upPress, bool down)
    {
        // Each press adds 10 m, up to 150 m.
        if (upPress) heliAlt = Mathf.Min(heliAlt + 10f, 150f);
        heliDown = down;
    }

    void HeliFixed()
    {
        float dt = Time.fixedDeltaTime;
        bool at = DriverBrain && !Wrecked;
        // Full spin takes about 2.9s with a pilot and about 8.3s to stop without one.
        rotor = Mathf.MoveTowards(rotor, at ? 1f : 0f, dt * (at ? 0.35f : 0.12f));     // spin up with a pilot, wind down without
        TurretPitch = rotor * 100f;           // rotor speed 0-100 rides in TurretPitch

        // NaN marks an unset heading, which is taken from the body on first use.
        if (float.IsNaN(heliYaw)) heliYaw = transform.eulerAngles.y;
        Vector3 p = rb.position; Vector3 v = rb.velocity;

        // height above the topmost surface below, ignoring the helicopter's own colliders
        float floorY = p.y - 200f;
        // The floor is the highest hit not on the helicopter; with no hit it is 200 m below.
        foreach (RaycastHit h in Physics.RaycastAll(p + Vector3.up * 2f, Vector3.down, 400f, ~0, QueryTriggerInteraction.Ignore))
            if (!h.collider.transform.IsChildOf(transform) && h.point.y > floorY) floorY = h.point.y;
        float height = p.y - floorY;

        // Holding down lowers the target at 6 m/s; without a pilot the target is 0.
        if (at && heliDown) heliAlt = Mathf.Max(0f, heliAlt - 6f * dt);
        if (!at) heliAlt = 0;

        // vertical: lift = gravity plus a climb-rate correction toward the held height
        float climb = at ? Mathf.Clamp((heliAlt - height) * 0.8f, -6f, 6f) : -4f;
        float gScale = -Physics.gravity.y;
        // Lift cancels gravity only at full rotor. A climb error of 10 m asks for 6 m/s (clamped),
        // 5 m for 4 m/s.
        if (rotor > 0.05f && (at || height > 0.5f))
            rb.AddForce(Vector3.up * (gScale + (climb - v.y) * 2.2f) * rotor * rb.mass, ForceMode.Force);

        // horizontal: pull toward the wanted ground velocity along the heading (none unless aloft)
        bool reallyAloft = height > 1.2f && rotor > 0.6f;
        Vector3 fwd = Vector3.ProjectOnPlane(Quaternion.Euler(0, heliYaw, 0) * Vector3.forward, Vector3.up).normalized;
        Vector3 htv = new Vector3(v.x, 0, v.z);
        // Forward up to Top, back at 30% of Top, and nothing while near the ground.
        Vector3 wantV = reallyAloft ? fwd * throttle * (throttle > 0 ? Kind.Top : Kind.Top * 0.3f) : Vector3.zero;
        // The larger gain on the ground bleeds drift faster.
        Vector3 push = (wantV - htv) * (reallyAloft ? 0.9f : 2f);
        // At least 20% of the pull remains even with the rotor stopped.
        rb.AddForce(push * rb.mass * Mathf.Max(0.2f, rotor), ForceMode.Force);

        // heading turns only while flying or with a pilot aboard
        if (reallyAloft || at) heliYaw += steerIn * (reallyAloft ? 45f : 30f) * dt;
        float along = Vector3.Dot(push, fwd);
        // The nose follows the push, clamped to -14..18 deg.
        heliPitch = Mathf.Lerp(heliPitch, reallyAloft ? Mathf.Clamp(along * 2.2f, -14f, 18f) : 0f, dt * 2f);
        // Full 14 deg bank at 12 m/s ground speed.
        float bank = reallyAloft ? -steerIn * 14f * Mathf.Clamp01(htv.magnitude / 12f) : 0f;
        if (height < 1.5f && !at) { heliPitch = 0f; bank = 0f; }
        // the body is set straight to the flight attitude
        rb.MoveRotation(Quaternion.Euler(heliPitch, heliYaw, bank));
        rb.angularVelocity = Vector3.zero;
        // Counts as landed below 0.6 m.
        WheelsDown = height < 0.6f ? 1 : 0;
        Steer = 0;
    }

    /// <summary>Client replica: plays back the host's rotor value (0-100) only.</summary>
    public void RotorFromNet(float v) { rotor = Mathf.Clamp01(v / 100f); }

    Vector3 yawAxis = Vector3.up, pitchAxis = Vector3.right;
    /// <summary>
    /// NaN until HeliFixed first runs.
    /// </summary>
    float heliYaw = float.NaN;

    void RotorTick(float dt)
    {
        // main rotor spins about the car's up axis, the tail rotor faster about its side axis
        if (!rotorInit)
        {
            rotorInit = true;
            rotorMain = Find(transform, "Rotor_Main");
            rotorTail = Find(transform, "Rotor_Tail");
            if (rotorMain) { rmBase = rotorMain.localRotation; rmAxis = rotorMain.parent ? Quaternion.Inverse(rotorMain.parent.rotation) * transform.up : Vector3.up; }
            if (rotorTail) { rtBase = rotorTail.localRotation; rtAxis = rotorTail.parent ? Quaternion.Inverse(rotorTail.parent.rotation) * transform.right : Vector3.right; }
        }
        // At full rotor the main rotor turns 1150 deg/s and the tail 2600 deg/s.
        rmAng = (rmAng + rotor * 1150f * dt) % 360f;
        rtAng = (rtAng + rotor * 2600f * dt) % 360f;
        if (rotorMain) rotorMain.localRotation = Quaternion.AngleAxis(rmAng, rmAxis) * rmBase;
        if (rotorTail) rotorTail.localRotation = Quaternion.AngleAxis(rtAng, rtAxis) * rtBase;
    }

    /// <summary>Team markings on the helicopter hull: a roundel for team 0, a "Z" otherwise,
    /// placed where rays from the sides, below (and for "Z" the front) meet the hull mesh.</summary>
    void HeliMarks()
    {
        // No markings on a dedicated server, or in batch mode unless capturing.
        if (WENet.Dedicated || (Application.isBatchMode && !WECapture.On)) return;
        Transform hull = Find(transform, "Hull");
        MeshFilter mf = hull ? hull.GetComponent<MeshFilter>() : null;
        if (!mf || !mf.sharedMesh) return;
        // temporary mesh collider to find the hull surface
        MeshCollider probe = hull.gameObject.AddComponent<MeshCollider>();
        probe.sharedMesh = mf.sharedMesh;
        // Syncs so the new collider answers the raycasts at once.
        Physics.SyncTransforms();
        bool teamZero = Team == 0;
        Texture2D tex;
        // Textures are built once and shared by all helicopters.
        if (!teamZero) { if (!zed) zed = MakeZ(); tex = zed; }
        else { if (!roundel) roundel = MakeRoundel(); tex = roundel; }
        var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = tex };
        Vector3 c = bodyBounds.center;
        var spots = new List<KeyValuePair<Vector3, Vector3>>
        {
            new KeyValuePair<Vector3, Vector3>(new Vector3(0, c.y + (teamZero ? 0.2f : 0f), c.z + (teamZero ? 1f : -0.6f)), Vector3.left),
            new KeyValuePair<Vector3, Vector3>(new Vector3(0, c.y + (teamZero ? 0.2f : 0f), c.z + (teamZero ? 1f : -0.6f)), Vector3.right),
            new KeyValuePair<Vector3, Vector3>(new Vector3(0, c.y, c.z + (teamZero ? 2f : 0.6f)), Vector3.down)
        };
        if (!teamZero) spots.Add(new KeyValuePair<Vector3, Vector3>(new Vector3(0, c.y + 0.3f, bodyBounds.max.z - 0.5f), Vector3.forward));
        foreach (var spot in spots)
        {
            Vector3 dir = spot.Value;
            // Rays start 12 m outside the spot and reach 30 m, testing only the probe.
            Vector3 from = transform.TransformPoint(spot.Key - dir * 12f);
            Vector3 wdir = transform.TransformDirection(dir);
            RaycastHit hit;
            if (!probe.Raycast(new Ray(from, wdir), out hit, 30f)) continue;
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(q.GetComponent<Collider>());
            q.name = "WE heli mark";
            q.transform.SetParent(transform, true);
            // Lifted 3 cm off the hull.
            q.transform.position = hit.point + hit.normal * 0.03f;
            q.transform.rotation = Quaternion.LookRotation(-hit.normal,
                Mathf.Abs(Vector3.Dot(hit.normal, transform.up)) > 0.7f ? transform.forward : transform.up);
            q.transform.localScale = Vector3.one * (teamZero ? 1.1f : dir == Vector3.down ? 3.2f : dir == Vector3.forward ? 1.3f : 2.2f);
            Renderer r = q.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        Object.Destroy(probe);
    }

    static Texture2D MakeRoundel()
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // d is 0 at the centre and 1 at the rim.
                float d = new Vector2(x - 64 + 0.5f, y - 64 + 0.5f).magnitude / 64f;
                Color col = d > 1f ? new Color(0f, 0f, 0f, 0f)
                    : d > 0.55f ? new Color(0.05f, 0.33f, 0.72f) : new Color(1f, 0.82f, 0.05f);
                // Alpha fades over the outer 3% of the radius.
                if (d > 0.97f && d <= 1f) col.a = (1f - d) / 0.03f;     // soft outer edge
                tex.SetPixel(x, y, col);
            }
        tex.Apply();
        return tex;
    }

    static Texture2D MakeZ()
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        Color clear = new Color(0f, 0f, 0f, 0f);
        Color ink = new Color(0.95f, 0.95f, 0.93f, 1f);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float u = x / 128f, v = y / 128f;
                bool bars = (v > 0.78f && v < 0.92f && u > 0.12f && u < 0.88f) || (v > 0.08f && v < 0.22f && u > 0.12f && u < 0.88f);
                bool diag = Mathf.Abs(u - 0.12f - (v - 0.15f) * 1.0857143f) < 0.09f && v > 0.15f && v < 0.85f;
                tex.SetPixel(x, y, bars || diag ? ink : clear);
            }
        tex.Apply();
        return tex;
    }

    /// <summary>A blast just hit: the hull is left free to fly for a moment.</summary>
    public void Blasted() { blastAt = Time.time; }

    // soldier collisions -------------------------------------------------------
    readonly HashSet<WEBrain> ignoredSoldiers = new HashSet<WEBrain>();

    void IgnoreSoldiers()        // soldiers' body parts never collide with the hull
    {
        // Destroyed entries are pruned once the set passes 400.
        if (ignoredSoldiers.Count > 400) ignoredSoldiers.RemoveWhere(x => !x);
        foreach (WEBrain b in WEBrain.All)
        {
            if (!b || !b.Body || !b.Body.Body || ignoredSoldiers.Contains(b)) continue;
            ignoredSoldiers.Add(b);
            foreach (WEBone part in b.Body.Body.Parts)
            {
                if (!part) continue;
                foreach (Collider col in part.GetComponentsInChildren<Collider>(true))
                    if (col && !(col is WheelCollider))
                        foreach (Collider own in colliders)
                            if (own) Physics.IgnoreCollision(col, own, true);
            }
        }
    }

    static bool SoldierPart(Collider c)
    {
        Rigidbody rb = c ? c.attachedRigidbody : null;
        // A soldier part is a collider whose rigidbody carries a WEBone.
        return rb && rb.GetComponent<WEBone>();
    }

    void RestoreCollisions()     // colliders of riders who got out collide with the hull again once clear of it
    {
        for (int i = pendingRestore.Count - 1; i >= 0; i--)
        {
            Collider c = pendingRestore[i].Key;
            if (!c) { pendingRestore.RemoveAt(i); continue; }
            if (Time.time < pendingRestore[i].Value) continue;
            bool still = false;
            // Bounds overlap is tested, not exact contact.
            foreach (Collider own in colliders) if (own && own.bounds.Intersects(c.bounds)) { still = true; break; }
            if (!still)
            {
                // soldier body parts stay ignored (see IgnoreSoldiers)
                if (!SoldierPart(c)) foreach (Collider own in colliders) if (own) Physics.IgnoreCollision(c, own, false);
                pendingRestore.RemoveAt(i);
            }
        }
    }

    // use key -----------------------------------------------------------
    static readonly Dictionary<WEBrain, float> useSeen = new Dictionary<WEBrain, float>();

    /// <summary>Host-side vehicle input for a soldier: a fresh use press gets in or out,
    /// the driver drives, the gunner aims. True when the soldier's own input was consumed.</summary>
    public static bool HostInput(WEBrain b, ref WEInput inp)
    {
        if (!b) return false;
        float press;
        useSeen.TryGetValue(b, out press);
        // A press counts once: its timestamp must be newer than the last one seen for this brain
        // by more than 0.01s, and no older than 1.5s.
        bool fresh = inp.UseAt > press + 0.01f && Time.time - inp.UseAt < 1.5f;
        if (fresh) useSeen[b] = inp.UseAt;

        WECar car = CarOf(b);
        if (car)
        {
            int slot = car.SeatOf(b);
            if (fresh || !b.Alive) car.GetOut(slot);
            else if (slot == 0)
            {
                car.Drive(inp.Throttle, inp.Steer, inp.Brake);
                if (car.Kind != null && car.Kind.Heli) car.HeliClimb(inp.Jump, inp.Crouch);
            }
            else if (slot == GunnerSeat && car.Armed)
                car.GunnerInput(inp.AimPoint, inp.Fire);
            // Checked again because the rider may just have been put out above.
            if (CarOf(b))
            {
                // still aboard: the soldier's own controls do nothing
                inp.Move = Vector3.zero; inp.Fire = false; inp.Aim = false; inp.Run = false; inp.Jump = false;
                inp.Throw = false; inp.Reload = false; inp.PickUp = false;
                return true;
            }
            // Using up the press keeps it from boarding another vehicle on the next call.
            inp.UseAt = -100f;
            return false;
        }

        // on foot: a fresh use press boards the nearest own-team vehicle with a free seat
        if (!fresh || !b.Alive) return false;
        WECar near = null; float nearest = 3.5f; int seat = -1;
        foreach (WECar c in Cars)
        {
            if (!c || c.Puppet || c.Wrecked || c.Team != b.Team || c.Riders >= c.seat.Length) continue;
            if (c.seat[0].Local == Vector3.zero) c.PlaceSeats();
            // Rough distance to the hull's edge: centre distance minus the larger of 2.2 m and 45%
            // of the box length, e.g. 2.25 m for a 5 m box.
            float dist = Vector3.Distance(Flat(c.transform.position), Flat(b.Here)) - Mathf.Max(2.2f, c.boxSize.z * 0.45f);
            int free = -1; float exitD = 99f;
            for (int i = 0; i < c.seat.Length; i++)
            {
                if (c.seat[i].B) continue;
                float d = Vector3.Distance(Flat(c.transform.TransformPoint(c.seat[i].Exit)), Flat(b.Here));
                if (d < exitD) { exitD = d; free = i; }
            }
            // The driver seat, then the gunner seat, is taken over the seat with the nearest exit
            // whenever it is free.
            if (!c.seat[0].B) free = 0; else if (c.Armed && !c.seat[GunnerSeat].B) free = GunnerSeat;
            dist = Mathf.Min(dist, exitD);
            if (dist < nearest) { nearest = dist; near = c; seat = free; }
        }
        if (near && near.GetIn(b, seat))
        {
            inp.Move = Vector3.zero; inp.UseAt = -100f;
            return true;
        }

        // A tent pickup consumes the press but returns false, so the soldier's own input still
        // runs.
        if (WECarTent.TryTake(b)) { inp.UseAt = -100f; return false; }
        return false;
    }

    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    public static int CountTeam(int team) { int n = 0; foreach (WECar c in Cars) if (c && !c.Puppet && !c.Wrecked && c.Team == team) n++; return n; }
    public static int CountAll() { int n = 0; foreach (WECar c in Cars) if (c && !c.Puppet && !c.Wrecked) n++; return n; }

    /// <summary>Despawn abandoned vehicles: empty, unused for over 200s, not wrecked and not
    /// claimed. Skipped while a cinematic runs.</summary>
    public static void Tidy()
    {
        if (WECine.On) return;
        for (int i = Cars.Count - 1; i >= 0; i--)
        {
            WECar c = Cars[i];
            if (!c || c.Puppet || c.Riders > 0 || Time.time - c.LastUsed <= 120f || c.Wrecked || WEGerbera.Strike(c)
                || Time.time - c.LastUsed <= 200f) continue;
            Destroy(c.gameObject);
        }
    }

    /// <summary>The vehicle with this collider, if any.</summary>
    public static WECar Of(Collider c) { return c ? c.GetComponentInParent<WECar>() : null; }

    /// <summary>A bullet hit the body: damage from its energy, reduced by the vehicle's armour.
    /// Clients leave it to the host.</summary>
    public static void Shot(Collider c, Vector3 point, float energy)
    {
        if (WENet.IsClient) return;
        WECar car = Of(c);
        // Kinds above 8000 kg take a third: 1.6 becomes 0.53 at energy 4000.
        if (car && !car.Puppet) car.Damage(energy / 2000f * 0.8f / car.Armour, null);
    }
    float Armour { get { return Kind != null && Kind.Mass > 8000f ? 3f : 1f; } }

    /// <summary>Explosion hits every car in range (falloff + impulse), like WECar.Shot.</summary>
    public static void Blast(Vector3 centre, float power, WEBrain by)
    {
        foreach (WECar c in Cars.ToArray())
        {
            if (!c || c.Puppet || c.Wrecked) continue;
            // Distance runs to the nearest point of the first collider, the body box.
            float d = Vector3.Distance(c.colliders.Count > 0 && c.colliders[0] ? c.colliders[0].ClosestPoint(centre) : c.transform.position, centre);
            // Range is 5 m per unit of power, at least 1.5 m.
            float range = 5f * Mathf.Max(0.3f, power);
            if (d > range) continue;
            float falloff = Mathf.Clamp01(1f - d / range);
            // Power 1 at 2.5 m: falloff 0.5 gives 0.5^1.3 = 0.41, so 65 damage; a heavy kind takes
            // 65 / 1.73 = 37.5.
            c.Damage(160f * power * Mathf.Pow(falloff, 1.3f) / Mathf.Sqrt(c.Armour), by);
            // a dynamic hull gets thrown by the blast
            if (c.rb && !c.rb.isKinematic) c.Blasted();
            // Impulse grows with the square root of the mass ratio; 0.6 adds the upward lift.
            if (c.rb && !c.rb.isKinematic) c.rb.AddExplosionForce(9000f * power * Mathf.Sqrt(c.massK), centre, range * 1.5f, 0.6f, ForceMode.Impulse);
        }
    }

    public void Damage(float amount, WEBrain by)
    {
        // Hits after the wreck and non-positive amounts change nothing.
        if (Wrecked || amount <= 0) return;
        if (by) lastHitBy = by;
        Health -= amount;
        if (Health <= 0) Destroyed();
    }

    void Destroyed()
    {
        Health = 0;
        List<WEBrain> aboard = new List<WEBrain>();
        for (int i = 0; i < seat.Length; i++)
            if (seat[i].B) { aboard.Add(seat[i].B); GetOut(i); }       // crew bails out
        Wreck();
        // The secondary blast is credited to the last hitter.
        if (WECombat.Instance) WECombat.Instance.Detonate(transform.position + Vector3.up * 1.2f, lastHitBy ? lastHitBy.Body : null, 1.5f);
        Debug.Log("[WE] véhicule " + KindName + " détruit (" + aboard.Count + " à bord)");
    }

    /// <summary>Leave it in the burned-out state: dead engine, no drive input, charred paint.
    /// The host removes it after 60s.</summary>
    float wreckedAt = -1f;
    public void Wreck()
    {
        // Wreck runs only once.
        if (Wrecked) return;
        Wrecked = true; wreckedAt = Time.time;
        throttle = 0; steerIn = 0; brakeIn = true; Testing = false; gunFire = false;
        // darken every material toward soot
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            // r.materials returns copies, which must be assigned back.
            Material[] mats = r.materials;
            foreach (Material m in mats) if (m && m.HasProperty("_Color")) m.color = Color.Lerp(m.color, new Color(0.07f, 0.065f, 0.06f), 0.85f);
            r.materials = mats;
        }
        if (!Puppet)
            foreach (WheelCollider w in wc) if (w) { w.motorTorque = 0; w.brakeTorque = BaseBrake * massK; }
        // the wreck burns; a plain explosion effect if that fails
        try { WEWreckFire.Begin(this); }
        catch { try { WEVfx.Explosion(transform.position + Vector3.up * 1f, 1.4f); } catch { } }
        // Puppets are not removed here.
        if (!Puppet) Destroy(gameObject, 60f);
    }

    /// <summary>Test aid: put a drive pattern on the car.</summary>
    public static void TestDrive(WECar car, float t)
    {
        if (!car) return;
        // Idles 4s, then drives at 0.55 throttle while steering on a sine of about 21s period.
        float thr = (t < 4f) ? 0f : 0.55f;
        float steer = Mathf.Sin(t * 0.3f) * 0.9f;
        car.Testing = true;
        car.throttle = thr; car.steerIn = steer; car.brakeIn = thr < 0.05f;
        car.LastUsed = Time.time;
    }
}
