using UnityEngine;

namespace DordaLin
{
    /// The rocket launcher's effects. Only the launch is drawn: a muzzle flash, a small
    /// back-blast behind the tube and its sound. The other hooks are kept and draw nothing.
    public sealed class WERocketFx : MonoBehaviour
    {
        static WERocketFx inst;
        /// <summary>
        /// The effects object is made on first use and kept across scene loads.
        /// </summary>
        public static WERocketFx Instance
        {
            get
            {
                if (!inst)
                {
                    var go = new GameObject("DordaLin RPG effects");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<WERocketFx>();
                }
                return inst;
            }
        }

        public void Launch(WEGun launcher, WESoldierBody shooter)
        {
            if (Application.isBatchMode || !launcher) return;
            // the flash at the muzzle, the back-blast behind the tube
            var bore = launcher.Bore;
            var muzzle = launcher.Muzzle;
            WEVfx.Muzzle(muzzle, bore, launcher.Def);
            // The back-blast sits 1.15 bore lengths behind the muzzle, and its flash a further 0.6
            // back, drawn at scale 0.35.
            Vector3 toss = muzzle - bore * 1.15f;
            WEVfx.Explosion(toss - bore * 0.6f, 0.35f);
            WEBoom.Launch(toss);
        }

        /// <summary>
        /// The hooks from here to Roar do nothing; Roar gives callers no sound clip.
        /// </summary>
        public void Ignite(Vector3 at, Vector3 back) { }

        public void Fill(Vector3 at, WEIndoor.Space room, float amount) { }

        public void Trail(Vector3 from, Vector3 to, int phase, ref float gap) { }

        public void Flame(Vector3 tail, Vector3 back) { }

        public void Burst(Vector3 at, Vector3 normal, Vector3 dir, bool air) { }

        public void Spall(Vector3 at, Vector3 dir) { }

        public static AudioClip Roar() => null;
    }
}
