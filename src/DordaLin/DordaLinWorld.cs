/*
 * Holds a per-seat placement record and a capture-point component that tracks a flag, an owning
 * team, control and credits. Each enabled point adds itself to a shared static list and leaves it
 * when disabled. Build assembles a point in code: a cylinder pole and an empty flag pivot carrying
 * a collider-less cube cloth, with two static materials shared across points. Paint recolours the
 * cloth whenever the owner differs from the last one painted, and Update both triggers that
 * repaint and sways the flag. Spawn picks where a squad enters the point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DordaLin
{
    public struct WESeatPlace
    {
        public WESeat Role;
        public Vector3 Pelvis;
        public Vector3 FootL, FootR;
        public Vector3 HoldL, HoldR;
        public int Side;
        public float Stand;
        public float Lean;
        public float Yaw;
        public bool Standing;
        public Vector3 Door, Out;
        /// <summary>
        /// A seat counts as inside only when a door position was set, so a door left at the world
        /// origin reads as no door.
        /// </summary>
        public bool Inside => Door != Vector3.zero;
    }

    public sealed class WEBasePoint : MonoBehaviour
    {
        public const float MaxCredits = 8f;

        public string Label = "A";
        public int Owner = -1;
        public bool HomeBase;
        public int HomeTeam = -1;
        /// <summary>
        /// True only while a home base is held by its own team: HomeTeam 1 with Owner 1 gives true,
        /// but Owner 0 or -1 gives false.
        /// </summary>
        public bool Unlimited => HomeBase && HomeTeam >= 0 && Owner == HomeTeam;
        public float Radius = 8f;
        public Transform Flag;
        public float Control;
        public float Credits;
        public int[] Present = new int[2];

        /// <summary>
        /// Repaints at once; Paint skips the work if this owner is already shown.
        /// </summary>
        public void SetOwner(int team)
        {
            Owner = team;
            Paint();
        }

        /// <summary>
        /// Kept by OnEnable and OnDisable; the Contains check keeps a re-enabled point from being
        /// listed twice.
        /// </summary>
        public static readonly List<WEBasePoint> All = new List<WEBasePoint>();
        public static readonly Color Neutral = new Color(0.82f, 0.82f, 0.78f);
        /// <summary>
        /// Textured flag materials for team indexes 0 and 1, created lazily by Paint and shared by
        /// every point.
        /// </summary>
        static readonly UnityEngine.Material[] teamFlag = new UnityEngine.Material[2];

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() { All.Remove(this); }

        Renderer flagR;
        float sway;

        void Start()
        {
            // Seeds control from an initial owner only when none was set: owner 0 starts at 1 and
            // any other non-negative owner at -1.
            if (Control == 0f && Owner >= 0) Control = Owner == 0 ? 1f : -1f;
            // Random phase of up to 6 radians, so flags built together don't wave in step.
            sway = Random.value * 6f;
            Paint();
        }

        /// <summary>
        /// Owner value last painted; int.MinValue differs from every real owner, including -1, so
        /// the first Paint always runs.
        /// </summary>
        int shown = int.MinValue;

        void Paint()
        {
            if (!Flag) return;
            if (!flagR) flagR = Flag.GetComponent<Renderer>();
            // Shown is only recorded once a renderer exists, so a point without a cloth renderer
            // retries on every call.
            if (!flagR || shown == Owner) return;
            shown = Owner;
            var b = WEBattle.Instance;
            // Colour falls back in steps: the battle's team colour if one is available, then the
            // faction palette entry when the owner indexes it; unowned or out-of-range owners stay
            // Neutral.
            Color c = Owner >= 0 && b && Owner < b.Teams.Length ? b.Teams[Owner].Color : Neutral;
            if (Owner >= 0 && Owner < WEFactions.TeamColors.Length) c = WEFactions.TeamColors[Owner];

            // Teams 0 and 1 try the shared textured flag; an exception while building it is
            // swallowed and leaves tm null, so the code falls through to the tinted plain
            // material.
            if (Owner == 0 || Owner == 1)
            {
                UnityEngine.Material tm = null;
                try
                {
                    if (!teamFlag[Owner])
                    {
                        teamFlag[Owner] = new UnityEngine.Material(UnityEngine.Shader.Find("Standard"))
                        {
                            mainTexture = WEEmote.FlagTex(Owner), color = Color.white
                        };
                        teamFlag[Owner].SetFloat("_Glossiness", 0.1f);
                    }
                    tm = teamFlag[Owner];
                }
                catch { }

                if (tm && tm.mainTexture)
                {
                    // Clears any tint block left by an earlier untextured paint, so the texture
                    // shows over its white base colour.
                    flagR.SetPropertyBlock(null);
                    flagR.sharedMaterial = tm;
                    return;
                }
            }

            // Puts the plain white material back in case a textured team material was assigned
            // before, then tints this renderer through a property block so the shared material
            // stays unchanged.
            if (flagMat) flagR.sharedMaterial = flagMat;
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", c);
            flagR.SetPropertyBlock(mpb);
        }

        void Update()
        {
            if (!Flag) return;
            // Catches owner changes made by writing Owner directly rather than through SetOwner.
            if (shown != Owner) Paint();
            float a = Time.time * 1.30f + sway;
            // Yaw mixes two sine waves, up to 9 degrees at the base rate plus 3 degrees at 2.7
            // times that rate, so the swing never exceeds 12 degrees either way.
            Flag.localRotation = Quaternion.Euler(0, Mathf.Sin(a) * 9f + Mathf.Sin(a * 2.7f) * 3f, 0);
        }

        /// <summary>Where a squad enters the point: a team's home base uses its spawn spot,
        /// otherwise a random spot near the flag.</summary>
        public Vector3 Spawn()
        {
            if (HomeBase)
            {
                // Uses the home team when set, otherwise the current owner; if no spot comes back,
                // the random fallback below is used.
                var spot = WETrenchField.HamletSpawn(HomeTeam >= 0 ? HomeTeam : Owner);
                if (spot.HasValue) return spot.Value;
            }
            // Scatter radius is half the point's radius, capped at 5 m: radius 8 gives 4 m, while
            // 12 or 22 give 5 m.
            var in_ = Random.insideUnitCircle * Mathf.Min(Radius * 0.5f, 5f);
            return transform.position + new Vector3(in_.x, 0.1f, in_.y);
        }

        static Material poleMat, flagMat;

        public static WEBasePoint Build(Transform parent, string label, Vector3 at, int owner, bool home)
        {
            // Home bases are named by label alone; other points get a "Point " prefix.
            var go = new GameObject(home ? label : "Point " + label);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var p = go.AddComponent<WEBasePoint>();
            p.Label = label; p.Owner = owner; p.HomeBase = home; p.HomeTeam = home ? owner : -1;
            // Home bases cover 22 m and other points 12 m; every built point starts with full
            // credits.
            p.Radius = home ? 22f : 12f; p.Credits = MaxCredits;
            if (!poleMat) poleMat = new UnityEngine.Material(UnityEngine.Shader.Find("Standard"))
                { color = new Color(0.32f, 0.31f, 0.29f) };
            if (!flagMat) flagMat = new UnityEngine.Material(UnityEngine.Shader.Find("Standard"))
                { color = Color.white };

            var pole = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = "Flagpole";
            pole.transform.SetParent(go.transform, false);
            pole.transform.localPosition = new Vector3(0, 3.5f, 0);
            pole.transform.localScale = new Vector3(0.08f, 3.5f, 0.08f);
            pole.GetComponent<Renderer>().sharedMaterial = poleMat;

            var flag = new GameObject("Flag").transform;
            flag.SetParent(go.transform, false);
            flag.localPosition = new Vector3(0, 6.4f, 0);
            var cloth = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Removes the cube's collider so the thin cloth doesn't block movement or shots.
            Destroy(cloth.GetComponent<Collider>());
            cloth.transform.SetParent(flag, false);
            // Shifted by half its 1.5 m width, so the cloth hangs to one side of the pivot and
            // swings around the pole when the pivot rotates.
            cloth.transform.localPosition = new Vector3(0.75f, 0, 0);
            cloth.transform.localScale = new Vector3(1.5f, 0.95f, 0.01f);
            cloth.GetComponent<Renderer>().sharedMaterial = flagMat;

            p.Flag = flag;
            // Cached directly because Paint's GetComponent on the empty Flag pivot would find no
            // renderer; the cloth is a child.
            p.flagR = cloth.GetComponent<Renderer>();
            return p;
        }
    }
}
