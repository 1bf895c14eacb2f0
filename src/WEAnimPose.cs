/*
 * Loads humanoid animations by name into hidden off-screen instances, each driven by a manually
 * stepped PlayableGraph, and transfers their muscle pose onto other skeletons. Get builds and
 * caches one source per name, and Length, Sample, ApplyAll and Apply all go through it. The three
 * sampling methods seek the clip to t modulo its length and evaluate the graph at zero delta. They
 * then read either bone world positions or the HumanPose. ApplyAll and Apply share the static pose
 * buffer, and their per-target handlers are disposed and cleared in bulk once a cache passes its
 * cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using DordaLin;

/// <summary>
/// DordaLin — reciblage d'animations humanoïdes.
///
/// Chaque animation est chargée une fois (Resources « DordaLin/Anims/&lt;nom&gt; ») dans une source
/// cachée, évaluée à la main par un PlayableGraph. La pose humanoïde (muscles) y est lue par un
/// HumanPoseHandler puis reposée sur le squelette du skin ; seuls les bones demandés gardent la
/// pose animée, les autres retrouvent leur transform d'avant.
/// </summary>
public static class WEAnimPose
{
    /// <summary>
    /// Scratch pose reused by every transfer so the muscle array is not reallocated per call;
    /// GetHumanPose fills it right before SetHumanPose reads it.
    /// </summary>
    private static HumanPose pose;

    /// <summary>
    /// A null value records a failed load for that name, so later calls return null at once instead
    /// of reloading.
    /// </summary>
    private static readonly Dictionary<string, Src> srcs = new Dictionary<string, Src>();
    private static readonly Dictionary<WESkin, HumanPoseHandler> dsts = new Dictionary<WESkin, HumanPoseHandler>();
    /// <summary>
    /// Snapshot of all descendant transforms taken only when the skin's handler is created, so
    /// transforms added to the skin later are never saved or restored by Apply.
    /// </summary>
    private static readonly Dictionary<WESkin, Transform[]> allBones = new Dictionary<WESkin, Transform[]>();
    /// <summary>
    /// Animator of each source instance, looked up again if the cached one is missing or destroyed.
    /// </summary>
    private static readonly Dictionary<string, Animator> srcAnims = new Dictionary<string, Animator>();
    /// <summary>
    /// Handlers for preview roots, kept separate from the skin handlers and capped much lower.
    /// </summary>
    private static readonly Dictionary<Transform, HumanPoseHandler> previews = new Dictionary<Transform, HumanPoseHandler>();

    /// <summary>Source d'une animation : instance cachée, son graphe, son clip et sa lecture humanoïde.</summary>
    private class Src
    {
        public GameObject Go;
        public PlayableGraph G;
        public AnimationClipPlayable P;
        public HumanPoseHandler H;
        /// <summary>
        /// Clip length floored at 0.1 s so the modulo in t % Len never uses zero; a 0 s clip yields
        /// Len 0.1.
        /// </summary>
        public float Len;
    }

    /// <summary>Charge (une seule fois, échec compris) la source de l'animation <paramref name="name"/>.</summary>
    private static Src Get(string name)
    {
        Src src;
        if (srcs.TryGetValue(name, out src)) return src;
        // The null placeholder is written before any loading, so every early return and the
        // exception path leave the failure cached.
        srcs[name] = null;
        try
        {
            GameObject prefab = Resources.Load<GameObject>("DordaLin/Anims/" + name);
            AnimationClip clip = null;
            // Takes the first clip under that resource path whose name does not start with
            // "__preview".
            foreach (AnimationClip c in Resources.LoadAll<AnimationClip>("DordaLin/Anims/" + name))
            {
                if (c && !c.name.StartsWith("__preview")) { clip = c; break; }
            }
            if (!prefab || !clip)
            {
                Debug.LogWarning("[WE] animation introuvable : " + name);
                return null;
            }
            // Spawned far below the scene with its renderers disabled so the sampling rig is never
            // visible.
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, -600f, 0f), Quaternion.identity);
            go.name = "WE anim source " + name;
            UnityEngine.Object.DontDestroyOnLoad(go);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; }

            Animator anim = go.GetComponent<Animator>();
            if (!anim) anim = go.AddComponent<Animator>();
            // Falls back to the prefab's avatar; without a humanoid avatar no HumanPoseHandler can
            // read muscles, so the instance is destroyed.
            if (!anim.avatar)
            {
                Animator prefabAnim = prefab.GetComponent<Animator>();
                if (prefabAnim) anim.avatar = prefabAnim.avatar;
            }
            if (!anim.avatar || !anim.avatar.isHuman)
            {
                Debug.LogWarning("[WE] animation " + name + " : pas d'avatar Humanoid");
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // Root motion off keeps the rig in place; AlwaysAnimate keeps culling from skipping
            // the invisible instance.
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            src = new Src { Go = go, Len = Mathf.Max(0.1f, clip.length) };
            src.G = PlayableGraph.Create("WE anim " + name);
            // In Manual mode the graph only moves when Evaluate is called, so the time set with
            // SetTime is exactly what gets sampled.
            src.G.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            src.P = AnimationClipPlayable.Create(src.G, clip);
            AnimationPlayableOutput.Create(src.G, "out", anim).SetSourcePlayable(src.P);
            src.G.Play();
            src.H = new HumanPoseHandler(anim.avatar, go.transform);
            srcs[name] = src;
            Debug.Log("[WE] animation " + name + " prête (" + src.Len.ToString("F1") + " s)");
            return src;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] animation " + name + " : " + e.Message);
            return null;
        }
    }

    /// <summary>Durée de l'animation (0 si introuvable).</summary>
    public static float Length(string name)
    {
        Src src = Get(name);
        if (src == null) return 0f;
        return src.Len;
    }

    /// <summary>Positions monde des bones humanoïdes de la source à l'instant <paramref name="t"/>.
    /// UpperChest absent → Chest.</summary>
    public static bool Sample(string name, float t, HumanBodyBones[] bones, Vector3[] pos)
    {
        Src src = Get(name);
        if (src == null || !src.Go) return false;
        Animator anim;
        if (!srcAnims.TryGetValue(name, out anim) || !anim)
        {
            anim = src.Go.GetComponent<Animator>();
            srcAnims[name] = anim;
        }
        if (!anim) return false;
        try
        {
            // Wraps time into the clip, e.g. t = 5.3 with Len 2 samples at 1.3; C# % keeps the
            // sign of t.
            src.P.SetTime(t % src.Len);
            // Zero delta applies the clip at the set time to the hidden rig without advancing it.
            src.G.Evaluate(0f);
            for (int i = 0; i < bones.Length; i++)
            {
                Transform tr = anim.GetBoneTransform(bones[i]);
                // Only UpperChest has a fallback; any other missing bone returns false with pos
                // filled only up to that index.
                if (!tr && bones[i] == HumanBodyBones.UpperChest) tr = anim.GetBoneTransform(HumanBodyBones.Chest);
                if (!tr) return false;
                pos[i] = tr.position;
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] animation " + name + " : " + e.Message);
            return false;
        }
    }

    /// <summary>Aperçu : pose toute l'animation sur <paramref name="root"/> (avatar modulaire).</summary>
    public static bool ApplyAll(Transform root, string name, float t)
    {
        Avatar avatar = WESkin.ModularAvatar;
        if (!root || !avatar || !avatar.isHuman) return false;
        Src src = Get(name);
        if (src == null) return false;
        HumanPoseHandler handler;
        if (!previews.TryGetValue(root, out handler) || handler == null)
        {
            // Past 8 cached roots, every handler is disposed and the cache emptied before the new
            // one is added.
            if (previews.Count > 8)
            {
                foreach (KeyValuePair<Transform, HumanPoseHandler> e in previews)
                {
                    if (e.Value != null) e.Value.Dispose();
                }
                previews.Clear();
            }
            try
            {
                handler = new HumanPoseHandler(avatar, root);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WE] aperçu : " + e.Message);
                handler = null;
            }
            // A null is stored on failure, but the lookup treats null as missing, so construction
            // is retried on the next call.
            previews[root] = handler;
        }
        if (handler == null) return false;
        try
        {
            src.P.SetTime(t % src.Len);
            src.G.Evaluate(0f);
            // Copied in muscle space, so the target's proportions may differ from the source rig.
            src.H.GetHumanPose(ref pose);
            handler.SetHumanPose(ref pose);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] aperçu : " + e.Message);
            return false;
        }
    }

    /// <summary>Pose l'animation sur le skin ; seuls les bones de <paramref name="keep"/> gardent la
    /// pose animée, les autres reprennent leur transform local d'avant.</summary>
    public static bool Apply(WESkin skin, string name, float t, HashSet<Transform> keep)
    {
        // An empty keep set returns false without touching the skin.
        if (!skin || keep == null || keep.Count == 0) return false;
        Avatar avatar = WESkin.ModularAvatar;
        if (!avatar || !avatar.isHuman) return false;
        Src src = Get(name);
        if (src == null) return false;
        HumanPoseHandler handler;
        if (!dsts.TryGetValue(skin, out handler) || handler == null)
        {
            // Past 64 skins both caches are cleared together so dsts and allBones stay keyed by
            // the same skins.
            if (dsts.Count > 64)
            {
                foreach (KeyValuePair<WESkin, HumanPoseHandler> e in dsts)
                {
                    if (e.Value != null) e.Value.Dispose();
                }
                dsts.Clear();
                allBones.Clear();
            }
            try
            {
                handler = new HumanPoseHandler(avatar, skin.transform);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WE] reciblage : " + e.Message);
                handler = null;
            }
            dsts[skin] = handler;
            allBones[skin] = skin.GetComponentsInChildren<Transform>(true);
        }
        if (handler == null) return false;
        try
        {
            src.P.SetTime(t % src.Len);
            src.G.Evaluate(0f);
            src.H.GetHumanPose(ref pose);
            Transform[] bones = allBones[skin];
            // Saves every descendant's local transform because SetHumanPose moves the whole
            // humanoid hierarchy.
            Vector3[] savedPos = new Vector3[bones.Length];
            Quaternion[] savedRot = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i])
                {
                    savedPos[i] = bones[i].localPosition;
                    savedRot[i] = bones[i].localRotation;
                }
            }
            handler.SetHumanPose(ref pose);
            // Restores every bone not in keep; with only arm bones kept, legs and spine return to
            // their prior pose. A child missing from keep gets back its old local offset and
            // follows its kept parent.
            for (int i = 0; i < bones.Length; i++)
            {
                Transform tr = bones[i];
                if (tr && !keep.Contains(tr))
                {
                    tr.localPosition = savedPos[i];
                    tr.localRotation = savedRot[i];
                }
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[WE] animation : " + e.Message);
            return false;
        }
    }
}
