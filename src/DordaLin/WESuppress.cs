using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// A round cracking past the one this machine plays. It flinches his view, harder the closer
    /// it passed; on a client, where the host's rounds are not flown, his soldier also senses
    /// the near miss here (on a host the finished bullet reaches every soldier through
    /// WECombat.Sense). His own rounds never suppress him.
    /// </summary>
    public static class WESuppress
    {
        /// <summary>Misses farther than this from the head are not felt.</summary>
        const float Reach = 3f;

        public static void Shot(Vector3 from, Vector3 to, bool mine)
        {
            if (mine) return;
            WEBattle battle = WEBattle.Instance;
            if (!battle) return;
            WEBrain me = battle.Possessed;
            Vector3 head;
            if (me && me.Body && me.Body.Body && me.Body.Body.Head) head = me.Body.Body.Head.transform.position;
            else if (Camera.main) head = Camera.main.transform.position;
            else return;
            Vector3 line = to - from;
            float along = Mathf.Clamp01(Vector3.Dot(head - from, line) / Mathf.Max(0.001f, line.sqrMagnitude));
            Vector3 passed = from + line * along;
            float miss = Vector3.Distance(head, passed);
            // The start of the line is the shooter's own muzzle, so a round fired from beside the
            // head is not a near miss.
            if (miss > Reach || Vector3.Distance(from, head) < 1.5f) return;
            // A round through the head's own point gives 0.2, one 1.5 m off 0.1.
            battle.Shake(passed, 0.2f * (1f - miss / Reach));
            if (WENet.IsClient && me && me.Alive && me.Body) me.Body.SenseShot(from, to);
        }
    }
}
