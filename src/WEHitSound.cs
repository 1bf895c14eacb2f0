using System.Collections.Generic;
using UnityEngine;
using DordaLin;

/// <summary>
/// A soldier's voice when he is hit or dies. The clips come from Resources
/// (DordaLin/Voice/Pain and DordaLin/Voice/Death); without them nothing is heard.
/// </summary>
public static class WEHitSound
{
    /// <summary>A man grunts from pain at most this often, in seconds.</summary>
    public const float PainGap = 0.7f;
    public const float Range = 40f;

    static AudioClip[] pain, death;
    static readonly Dictionary<WEBrain, float> last = new Dictionary<WEBrain, float>();
    static readonly List<WEBrain> gone = new List<WEBrain>();

    public static void Grunt(WEBrain b, Vector3 at, bool dying)
    {
        if (pain == null)
        {
            pain = Resources.LoadAll<AudioClip>("DordaLin/Voice/Pain") ?? new AudioClip[0];
            death = Resources.LoadAll<AudioClip>("DordaLin/Voice/Death") ?? new AudioClip[0];
        }
        // A dead man makes no more sound, and pain grunts are spaced out.
        if (b && !dying && (!b.Alive || last.TryGetValue(b, out float then) && Time.time - then < PainGap)) return;
        if (b)
        {
            if (last.Count > 64)
            {
                gone.Clear();
                foreach (WEBrain k in last.Keys) if (!k) gone.Add(k);
                foreach (WEBrain k in gone) last.Remove(k);
            }
            last[b] = Time.time;
        }
        AudioClip[] set = dying ? death : pain;
        WEAudio audio = WEAudio.Instance;
        if (set.Length == 0 || !audio) return;
        AudioClip clip = set[Random.Range(0, set.Length)];
        audio.Foley(at, clip, dying ? 1f : 0.8f, Range);
    }
}
