using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// The artillery strike called from the tablet: a salvo of mortar rounds falling
// round the spot. The host fires them, every player is warned of each round on
// its way, and a mortar round makes its own heavier boom.
public static class WEMortar
{
    /// <summary>True while the host's own rounds go off, so the blast itself stays silent and the mortar boom plays instead.</summary>
    public static bool Quiet { get; private set; }

    const float Flight = 4f;        // seconds from the call to the first round
    const float Warning = 1.5f;     // the whistle is heard this long before the round lands
    const float Between = 2f;       // seconds between rounds
    const float Spread = 14f;       // rounds fall within this of the spot
    const float Known = 20f;        // a warned spot is remembered this long
    const float Match = 6f;         // an explosion this close to a warned spot is the mortar round

    static readonly List<KeyValuePair<Vector3, float>> warned = new List<KeyValuePair<Vector3, float>>();

    // Host and offline: fires `shells` rounds at the spot.
    public static void Call(Vector3 at, int shells)
    {
        WEBattle d = WEBattle.Instance;
        if (!d || shells <= 0) return;
        d.StartCoroutine(Salvo(at, shells));
    }

    static IEnumerator Salvo(Vector3 at, int shells)
    {
        yield return new WaitForSeconds(Flight - Warning);
        for (int i = 0; i < shells; i++)
        {
            Vector2 r = Random.insideUnitCircle * Spread;
            Vector3 p = at + new Vector3(r.x, 0f, r.y);
            if (WETrenchField.Active) p.y = WETrenchField.HeightAt(p);
            Incoming(p);
            WENet.MortarIncoming(p);
            yield return new WaitForSeconds(Warning);
            WECombat c = WECombat.Instance;
            if (c)
            {
                Quiet = true;
                try { c.Explode(p); }
                finally { Quiet = false; }
            }
            Boom(p);
            yield return new WaitForSeconds(Mathf.Max(0f, Between - Warning));
        }
    }

    // A round is on its way to `at`: remembered so its blast is known as a mortar's, and the
    // player is warned when it falls near him.
    public static void Incoming(Vector3 at)
    {
        warned.RemoveAll(kv => Time.time - kv.Value > Known);
        warned.Add(new KeyValuePair<Vector3, float>(at, Time.time));
        WEBattle d = WEBattle.Instance;
        WEBrain me = d ? d.Possessed : null;
        if (me && me.Alive && (me.Here - at).magnitude < 40f && d.Notice != null) d.Notice(WELang.T("Incoming!"));
    }

    public static bool IsMortar(Vector3 at)
    {
        foreach (var kv in warned)
            if (Time.time - kv.Value <= Known && (kv.Key - at).magnitude < Match) return true;
        return false;
    }

    // The round's own sound; the warning is spent.
    public static void Boom(Vector3 at)
    {
        warned.RemoveAll(kv => (kv.Key - at).magnitude < Match);
        if (WEAudio.Instance) WEAudio.Instance.Explosion(at, true);
    }
}
