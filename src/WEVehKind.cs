using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>One entry of the vehicle catalogue: what WECar builds a vehicle of this kind from -
/// its model, seats, weight, drive, and for armed kinds the turret and its gun. The id is what
/// the network sends to make the same kind on the clients.</summary>
public sealed class WEVehKind
{
    public string Id, Name;
    /// <summary>Model prefab under Resources/DordaLin/Models; a second entry is team 1's.</summary>
    public string[] Models;
    /// <summary>-1 both teams take it at their car tent, else only that team.</summary>
    public int Side = -1;
    public int Seats = 5;
    /// <summary>Seats whose riders are drawn; null draws none.</summary>
    public int[] Visible;
    public float Mass = 2600f;
    public float Wheelbase = 3.3f;
    public float RadiusMin = 0.35f, RadiusMax = 0.55f;
    public float MaxSteer = 34f;
    /// <summary>Top speed forward, m/s, and the engine torque shared over the driven wheels.</summary>
    public float Top = 25f, Torque = 3200f;
    /// <summary>Top speed backward, m/s.</summary>
    public float Reverse = 6f;
    public bool Heli, Tracked;
    /// <summary>Turreted gun: the sight sits ahead of the pivot rather than at the grips.</summary>
    public bool Heavy;
    /// <summary>The last two riders sit in an open bed at the back.</summary>
    public bool Bed;
    public float Traverse = 60f, MinPitch = -8f, MaxPitch = 45f;
    public string YawNode = "TurretYaw", PitchNode = "TurretPitch";
    public WEWeaponDef Gun;
    /// <summary>Shell burst power; 0 fires bullets.</summary>
    public float Shell;
    /// <summary>Hit energy of one round.</summary>
    public float Energy;

    public bool Armed { get { return Gun != null; } }
    public int Magazine { get { return Gun != null ? Gun.Magazine : 0; } }
    public float Reload { get { return Gun != null ? Gun.Reload : 0f; } }

    public string ModelFor(int team) { return Models.Length > 1 && team == 1 ? Models[1] : Models[0]; }
    public bool For(int team) { return Side < 0 || Side == team; }

    /// <summary>The BMP-2's 30 mm cannon: high-explosive rounds that burst where they strike.</summary>
    static readonly WEWeaponDef A42 = new WEWeaponDef
    {
        Id = "2a42", Name = "2A42 30 mm", Caliber = "30×165 mm", Class = WEWeaponClass.MachineGun,
        MuzzleVelocity = 960f, BulletMass = 0.39f, Drag = 0.0004f, Rpm = 300f,
        Magazine = 160, Reload = 12f, Auto = true, Semi = false,
        Recoil = 4f, Dispersion = 2f, Mass = 115f, Zero = 800f,
        TracerEvery = 1, Tracer = new Color(1f, 0.55f, 0.2f),
        CaseKit = "ak74m", CaseScale = new Vector3(3.4f, 3.4f, 3.8f),
        Sound = WEGunSound.Sniper, Pitch = 0.5f, Loudness = 2f, Flash = 2.4f,
        Eject = new Vector3(1f, -0.3f, 0f), EjectSpeed = 2f,
        Burst = new Vector2Int(2, 5), EffectiveRange = 2500f,
    };

    public static readonly List<WEVehKind> All = new List<WEVehKind>
    {
        new WEVehKind { Id = "M1114", Name = "HMMWV M1114", Models = new[] { "veh_m1114" }, Side = 0, Seats = 5, Visible = new[] { 1 },
            Mass = 2600f, Wheelbase = 3.3f, RadiusMin = 0.38f, RadiusMax = 0.5f, MaxSteer = 35f, Top = 28f, Torque = 3200f, Reverse = 6f,
            Traverse = 90f, MinPitch = -10f, MaxPitch = 50f, Gun = WEGunMount.M2, Energy = 16600f },
        new WEVehKind { Id = "Tigr", Name = "GAZ Tigr", Models = new[] { "veh_tigr" }, Side = 1, Seats = 5,
            Mass = 7200f, Wheelbase = 3.3f, RadiusMin = 0.4f, RadiusMax = 0.55f, MaxSteer = 33f, Top = 27f, Torque = 7000f, Reverse = 6f },
        new WEVehKind { Id = "Hilux", Name = "Toyota Hilux", Models = new[] { "veh_hilux" }, Seats = 5, Visible = new[] { 3, 4 }, Bed = true,
            Mass = 2100f, Wheelbase = 3.1f, RadiusMin = 0.34f, RadiusMax = 0.45f, MaxSteer = 36f, Top = 30f, Torque = 2600f, Reverse = 7f },
        new WEVehKind { Id = "Ural", Name = "Ural-4320", Models = new[] { "veh_ural" }, Seats = 12,
            Mass = 7900f, Wheelbase = 4.6f, RadiusMin = 0.5f, RadiusMax = 0.62f, MaxSteer = 30f, Top = 22f, Torque = 6400f, Reverse = 5f },
        new WEVehKind { Id = "BTR80", Name = "BTR-80", Models = new[] { "veh_btr80" }, Seats = 10, Heavy = true,
            Mass = 13600f, Wheelbase = 4.4f, RadiusMin = 0.5f, RadiusMax = 0.6f, MaxSteer = 28f, Top = 22f, Torque = 11000f, Reverse = 5f,
            Traverse = 40f, MinPitch = -4f, MaxPitch = 60f, YawNode = "Turret", Gun = WEGunMount.Kpvt, Energy = 32000f },
        new WEVehKind { Id = "BMP2", Name = "BMP-2", Models = new[] { "veh_bmp2" }, Seats = 9, Tracked = true, Heavy = true,
            Mass = 14000f, Wheelbase = 3.8f, RadiusMin = 0.3f, RadiusMax = 0.45f, MaxSteer = 0f, Top = 17f, Torque = 14000f, Reverse = 4f,
            Traverse = 30f, MinPitch = -5f, MaxPitch = 74f, Gun = A42, Shell = 0.6f, Energy = 6000f },
        new WEVehKind { Id = "Mi8", Name = "Mi-8", Models = new[] { "veh_mi8" }, Seats = 14, Heli = true,
            Mass = 7000f, Wheelbase = 0f, RadiusMin = 0.3f, RadiusMax = 0.5f, MaxSteer = 0f, Top = 60f, Torque = 0f, Reverse = 0f },
    };

    /// <summary>The kind with this id; null for an unknown id.</summary>
    public static WEVehKind Get(string id)
    {
        foreach (WEVehKind k in All) if (k.Id == id) return k;
        return null;
    }

    /// <summary>The vehicle gun with this weapon id, or null when no kind mounts it.</summary>
    public static WEWeaponDef WeaponOf(string weaponId)
    {
        foreach (WEVehKind k in All) if (k.Gun != null && k.Gun.Id == weaponId) return k.Gun;
        return null;
    }
}
