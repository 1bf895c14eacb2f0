using System.Collections.Generic;
using System.IO;
using UnityEngine;
using DordaLin;

/// <summary>Gerbera loitering munitions for abandoned vehicles: a vehicle left empty out in the
/// field is not simply cleared away (WECar.Tidy) but struck - a small drone comes in from over
/// the enemy's base and dives on it. The host flies the real one; the clients (message 191) fly
/// one that only shows.</summary>
public static class WEGerbera
{
    /// <summary>
    /// Cruise speed in m/s, and the height it comes in at.
    /// </summary>
    const float Speed = 45f, Cruise = 120f;
    /// <summary>
    /// Blast power at the vehicle: enough to wreck any of them.
    /// </summary>
    const float Power = 2f;

    static readonly Dictionary<WECar, Flight> strikes = new Dictionary<WECar, Flight>();

    /// <summary>Host: a strike on this abandoned vehicle, launched on the first call. True while
    /// one is on its way; false for a vehicle inside its own team's base, which is not struck.</summary>
    public static bool Strike(WECar car)
    {
        if (!car || car.Puppet || car.Wrecked) return false;
        Flight f;
        if (strikes.TryGetValue(car, out f) && f) return true;
        if (WESafeZone.InBase(car.transform.position, car.Team)) return false;
        Vector3 to = car.transform.position;
        Vector3 from;
        if (WESafeZone.BaseOf(1 - car.Team, out from)) from.y += Cruise;
        else from = to + new Vector3(-900f, Cruise, 0f);
        strikes[car] = Launch(from, to, car);
        WENet.BroadcastAll(191, w =>
        {
            w.Write(from.x); w.Write(from.y); w.Write(from.z);
            w.Write(to.x); w.Write(to.y); w.Write(to.z);
        });
        Debug.Log("[WE] Gerbera : frappe sur " + car.KindName + " abandonné à " + to.ToString("F0"));
        return true;
    }

    /// <summary>Client: the host launched a strike (from, then target); this one only shows.</summary>
    public static void Read(BinaryReader r)
    {
        Vector3 from = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        Vector3 to = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        Launch(from, to, null);
    }

    static Flight Launch(Vector3 from, Vector3 to, WECar target)
    {
        GameObject go = new GameObject("WE Gerbera");
        go.transform.position = from;
        Flight f = go.AddComponent<Flight>();
        f.Target = target;
        f.To = to;
        if (!WENet.Dedicated)
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(body.GetComponent<Collider>());
            body.name = "WE Gerbera wing";
            body.transform.SetParent(go.transform, false);
            body.transform.localScale = new Vector3(1.6f, 0.12f, 0.9f);
            body.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.2f, 0.2f, 0.22f) };
        }
        return f;
    }

    class Flight : MonoBehaviour
    {
        public WECar Target;
        public Vector3 To;
        float age;

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // The host's one homes on the vehicle as it is now.
            if (Target) To = Target.transform.position + Vector3.up * 1f;
            Vector3 p = transform.position;
            Vector3 flat = new Vector3(To.x - p.x, 0f, To.z - p.z);
            // At cruise height until the last 250 m, then a straight dive.
            Vector3 aim = flat.magnitude > 250f ? new Vector3(To.x, Mathf.Max(To.y + Cruise * 0.5f, p.y), To.z) : To;
            Vector3 step = Vector3.MoveTowards(p, aim, Speed * dt) - p;
            if (step.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(step);
            transform.position = p + step;
            // Arrived, or lost for over two minutes: it goes off where it is.
            if ((transform.position - To).magnitude < 2f || age > 120f)
            {
                if (WECombat.Instance) WECombat.Instance.Detonate(transform.position, null, Power);
                Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            if (Target && strikes.ContainsKey(Target) && strikes[Target] == this) strikes.Remove(Target);
        }
    }
}
