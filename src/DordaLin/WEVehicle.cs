/*
 * Abstract base for drivable vehicles: each subclass supplies its Spec, model and colliders
 * through three hooks, which Create calls in order on an inactive GameObject before adding a
 * Rigidbody and switching it on. Enabling and disabling the component keeps the shared static All
 * list current. Driver input arrives through the public Throttle, SteerInput and Brake fields, and
 * seat occupants are held in Riders and Claims. Several seat and hold geometry members are virtual
 * so that subclasses can give their own positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    // A player-drivable vehicle.
    [DefaultExecutionOrder(10)]
    public abstract class WEVehicle : MonoBehaviour
    {
        /// <summary>
        /// Seat index 0 is the driver's seat.
        /// </summary>
        public const int Driver = 0;

        // What each kind of vehicle describes about itself.
        protected struct Spec
        {
            public string Name;
            public float Mass;
            public Vector3 CentreOfMass;
            public Wheel[] Wheels;
            public float Suspension, Spring, Damper;
            public float WheelMass;
            public float Grip;
            public bool Tracked;
            public float TrackWidth;
            public float PivotTorque;
            public float MaxTorque;
            public float ReverseTorque;
            public float Power;
            public float TopSpeed;
            public float ReverseTop;
            public float BrakeTorque;
            public float EngineBrake;
            public float MaxSteer;
            public float AntiRoll;
            public float Drag;
            public Vector3 SteerPivot;
            public Vector3 SteerAxis;
            public Vector3 GripL, GripR;
            public float SteerRatio;
            public float SteerInertia;
            public float SteerArms;
            public Vector3 EngineCentre, EngineSize;
            public float EngineHealth;
            public bool Armoured;
            public float ArmourEnergy;
            public Vector3[] Hatches;
            public float EnginePitch;
            public float EngineLoudness;
            public Vector3 CameraOffset;
        }

        // One wheel as it is fitted, in the vehicle's own space.
        public struct Wheel
        {
            public Vector3 At;
            public float Radius;
            public float Width;
            public float Steer;
            public bool Driven;
        }

        protected Spec spec;
        protected WESeatPlace[] places;
        /// <summary>
        /// Never null: an empty array is returned until places is set.
        /// </summary>
        public WESeatPlace[] Places => places ?? Array.Empty<WESeatPlace>();
        public WEGunMount Gun => gun;
        protected WEGunMount gun;
        /// <summary>
        /// Riders and Claims start as empty arrays rather than null.
        /// </summary>
        public WESoldierBody[] Riders { get; set; } = Array.Empty<WESoldierBody>();
        public WEBrain[] Claims { get; set; } = Array.Empty<WEBrain>();

        /// <summary>
        /// Kept out of Unity serialization, so these per-frame inputs are neither saved nor shown
        /// in the inspector.
        /// </summary>
        [NonSerialized] public float Throttle;
        [NonSerialized] public float SteerInput;
        [NonSerialized] public bool Brake;

        protected PhysicMaterial grip;
        protected readonly List<Collider> colliders = new List<Collider>();
        /// <summary>
        /// Each hatch hinge is paired with its closed rotation.
        /// </summary>
        protected readonly List<(Transform hinge, Quaternion closed)> hatchLids = new List<(Transform, Quaternion)>();

        /// <summary>
        /// Create calls Describe, then Model, then Colliders, so spec is filled before the
        /// Rigidbody is configured from it.
        /// </summary>
        protected abstract void Describe();
        protected abstract void Model(out Transform[] wheelModels, out Transform steering);
        protected abstract void Colliders();

        public string Kind => "";
        public float MaxSteer => 0;
        public bool Armoured => false;
        public float Width { get; }
        public float Length { get; }
        public Vector3 CameraOffset => default;

        public Rigidbody Body { get; set; }
        public float Steer { get; set; }
        /// <summary>
        /// Stays at -1 unless Create assigns a team.
        /// </summary>
        public int Team = -1;
        public float Speed { get; }
        public bool Upright => false;
        public int WheelsDown { get; set; }
        public int WheelCount { get; }
        public bool Level => false;
        public Quaternion Rotation { get; }

        public float Lateral { get; set; }
        public bool Wrecked { get; set; }
        public float Condition => 0;
        public float RolledLeft { get; set; }
        public float RolledRight { get; set; }

        public static bool MapHasVehicles { get; }
        public bool Tracked => false;

        protected virtual Vector3 FlagMount => default;
        protected virtual float FlagLength => 0;

        public void Unstick(Vector3 way)
        {
        }

        public Vector3 World(Vector3 local) => default(Vector3);
        public Vector3 Local(Vector3 world) => default(Vector3);

        public static T Create<T>(Vector3 at, Quaternion rotation, int team) where T : WEVehicle
        {
            // Built while inactive, so OnEnable registers the vehicle in All only once it is whole.
            GameObject go = new GameObject(typeof(T).Name);
            // Components added to an inactive object don't get OnEnable, so the vehicle joins All
            // only at SetActive(true), once spec, model, colliders and body are in place.
            go.SetActive(false);
            go.transform.SetPositionAndRotation(at, rotation);
            T v = go.AddComponent<T>();
            v.Team = team;
            v.Describe();
            v.Model(out Transform[] wheelModels, out Transform steering);
            v.Colliders();
            v.Body = go.AddComponent<Rigidbody>();
            // A Mass of zero or less leaves the Rigidbody's default mass.
            if (v.spec.Mass > 0f) v.Body.mass = v.spec.Mass;
            // Setting centerOfMass explicitly stops Unity from deriving it from the colliders.
            v.Body.centerOfMass = v.spec.CentreOfMass;
            go.SetActive(true);
            return v;
        }

        /// <summary>
        /// Shared by all vehicle types; it holds each enabled vehicle once.
        /// </summary>
        public static readonly List<WEVehicle> All = new List<WEVehicle>();

        public static void PlaceForTeams(WEBattle director)
        {
        }

        public static bool OnField(Vector3 p, float margin) => false;

        protected virtual void OnEnable()
        {
            // The Contains check keeps repeated enables from adding duplicates; it is a linear
            // scan of the list.
            if (!All.Contains(this)) All.Add(this);
        }

        protected virtual void OnDisable()
        {
            // A destroyed vehicle is disabled first, so it leaves the list too.
            All.Remove(this);
        }

        public Vector3 Seat(int seat) => default(Vector3);

        public virtual Vector3 Foot(int seat, int side) => default(Vector3);

        public virtual float SeatYaw(int seat) => 0;

        public virtual Vector3 Grip(int side) => default(Vector3);

        /// <summary>
        /// The base version reports no body to hold on to; subclasses override it to return one
        /// through on.
        /// </summary>
        public virtual Vector3 Hold(int seat, int side, out Rigidbody on)
        {
            on = null;
            return default(Vector3);
        }

        public virtual void PullHold(int seat, int side, Vector3 force, Vector3 at, Rigidbody on)
        {
        }

        public Vector3 PointVelocity(Vector3 at) => default(Vector3);

        public void Push(Vector3 at, Vector3 force)
        {
        }

        public Vector3 MountPoint(int seat, Vector3 from) => default(Vector3);
        public bool Free(int seat) => false;

        public static WEVehicle Nearest(Vector3 at, float reach, out int seat)
        {
            seat = 0; return null;
        }

        public static WEVehicle Choose(Vector3 at, Vector3 eye, Vector3 look, float reach, out int seat)
        {
            seat = 0; return null;
        }

        public bool Usable(int team)
        {
            return false;
        }

        public int SeatOf(WESoldierBody rider) => 0;

        public bool Holds(Collider c)
        {
            return false;
        }

        public float DoorOpen(int seat) => 0;

        public void OpenDoor(int seat) { }

        public bool DoorBusy(int seat, WESoldierBody except = null) => false;

        protected float DoorAmount(int door) => 0;

        protected int DoorTo(Vector3 way) => 0;

        public void Board(WESoldierBody rider, int seat)
        {
        }

        public void Leave(WESoldierBody rider)
        {
        }

        public void DriverLost(float chance)
        {
        }

        public static bool Hides(Collider c, WEVehicle own)
        {
            return false;
        }

        /// <summary>
        /// The direction is not used; the collider, point and energy are passed on to WECar.Shot.
        /// </summary>
        public static void Struck(Collider c, Vector3 point, Vector3 direction, float energy) => WECar.Shot(c, point, energy);

        public static void Blast(Vector3 centre, float power)
        {
        }

        protected virtual void FixedUpdate()
        {
        }

        public void LeftDead(WESoldierBody man, int seat)
        {
        }

        protected virtual void Update()
        {
        }

        protected static void Skid(Collider c)
        {
        }

        protected BoxCollider Box(string name, Vector3 centre, Vector3 size, Quaternion? rotation = null, Transform parent = null) => null;

        protected static Material Paint(string name, Color c, float smooth, float metallic = 0)
        {
            return null;
        }

        protected static void Draw(Transform parent, string name, Mesh mesh, Material mat)
        {
        }

        /// <summary>
        /// Called by subclasses building a Spec; the base version returns an empty wheel array.
        /// </summary>
        protected static Wheel[] FourWheels(float radius, float width, float track, float front, float rear) => Array.Empty<Wheel>();
    }
}
