using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>What a vehicle gun's round looks like where it is seen: the muzzle flash, a tracer
/// on every weapon's tracer round, and the strike where the line meets something.</summary>
public static class WEVehFx
{
    /// <summary>
    /// Rounds seen per weapon id, so every TracerEvery-th one is drawn as a tracer.
    /// </summary>
    static readonly Dictionary<string, int> count = new Dictionary<string, int>();

    public static void Shot(Vector3 muzzle, Vector3 dir, WEWeaponDef weapon)
    {
        if (weapon == null || dir.sqrMagnitude < 0.000001f) return;
        dir.Normalize();
        WEVfx.Muzzle(muzzle, dir, weapon);
        int n;
        count.TryGetValue(weapon.Id, out n);
        count[weapon.Id] = ++n;
        // The line is cast from just past the muzzle so the vehicle's own hull is not the strike;
        // layer 2 (Ignore Raycast) is skipped as the gun itself skips it.
        Vector3 from = muzzle + dir * 1.5f;
        RaycastHit hit;
        bool struck = Physics.Raycast(from, dir, out hit, 1500f, ~(1 << 2), QueryTriggerInteraction.Ignore);
        Vector3 end = struck ? hit.point : muzzle + dir * 1500f;
        if (WEShotFx.Instance)
        {
            if (weapon.TracerEvery > 0 && n % weapon.TracerEvery == 0) WEShotFx.Instance.Fire(muzzle, end);
            if (struck) WEShotFx.Instance.Impact(hit, dir);
        }
    }
}
