using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// The sound library in the resources, under DordaLin/Sounds: stock gunshots in Shots, a
    /// weapon's own recordings in Guns/&lt;id&gt; (else its family, Guns/&lt;WEGunSound&gt;), reloads
    /// in Reload, silenced reports in Silenced, and the world's other sounds each in its own
    /// folder. Folders are read once; a missing one gives no clip, and every player of these
    /// clips plays nothing then.
    /// </summary>
    public static class WESounds
    {
        const string Root = "DordaLin/Sounds/";

        static readonly Dictionary<string, AudioClip[]> folders = new Dictionary<string, AudioClip[]>();

        static AudioClip[] Folder(string path)
        {
            if (!folders.TryGetValue(path, out AudioClip[] clips))
            {
                clips = Resources.LoadAll<AudioClip>(Root + path);
                folders[path] = clips;
            }
            return clips;
        }

        static AudioClip One(string path) => Resources.Load<AudioClip>(Root + path);

        /// <summary>The stock gunshots, played when a shot brings no recording of its own.</summary>
        public static AudioClip[] Shots => Folder("Shots");

        /// <summary>A random clip of one of the library's folders ("Steps", "Throw"...), or null.</summary>
        public static AudioClip Any(string folder)
        {
            AudioClip[] clips = Folder(folder);
            return clips.Length > 0 ? clips[Random.Range(0, clips.Length)] : null;
        }

        /// <summary>The weapon's own shot recordings, else those of its sound family.</summary>
        public static AudioClip[] ClipsFor(WEWeaponDef def)
        {
            if (def == null) return new AudioClip[0];
            AudioClip[] own = Folder("Guns/" + def.Id);
            return own.Length > 0 ? own : Folder("Guns/" + def.Sound);
        }

        /// <summary>The weapon's reload, else its family's.</summary>
        public static AudioClip ReloadOf(WEWeaponDef def)
        {
            if (def == null) return null;
            AudioClip clip = One("Reload/" + def.Id);
            return clip ? clip : One("Reload/" + def.Sound);
        }

        /// <summary>The weapon's report through a silencer, else a pistol's or a long gun's.</summary>
        public static AudioClip SilencedClip(WEWeaponDef def)
        {
            if (def == null) return null;
            AudioClip clip = One("Silenced/" + def.Id);
            return clip ? clip : One("Silenced/" + (def.Pistol ? "Pistol" : "Rifle"));
        }

        /// <summary>
        /// The pitch a shot is played at. A weapon's own recording already is that weapon and
        /// plays as recorded; a borrowed report (its family's, the stock one, or a silencer's in
        /// place of its own) takes the weapon's tonal shift.
        /// </summary>
        public static float PitchOf(WEWeaponDef def, bool replaced)
        {
            if (def == null) return 1f;
            return !replaced && Folder("Guns/" + def.Id).Length > 0 ? 1f : def.Pitch;
        }
    }
}
