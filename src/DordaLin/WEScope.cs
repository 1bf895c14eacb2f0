using UnityEngine;

namespace DordaLin
{
    /// <summary>
    /// A magnifying optic's glass. Its own camera sits at the front lens and draws the
    /// magnified view onto the glass while the player looks through it: aiming in first person
    /// with the rifle it belongs to, his eye behind the rear lens. The lens points are in the
    /// space of Frame (the rifle, or the first-person model a copy is seated on).
    /// </summary>
    public sealed class WEScope : MonoBehaviour
    {
        /// <summary>True while some scope's view is up (this frame or the last).</summary>
        public static bool ActiveView => liveFrame >= Time.frameCount - 1;
        static int liveFrame = -10;

        public WEGun Rifle;
        public Transform Frame;
        public Vector3 LensRear, LensFront;
        /// <summary>The muzzle's depth in Frame space: the view starts past it, so the barrel
        /// in front of the lens is not drawn.</summary>
        public float MuzzleZ;
        /// <summary>Magnification, never below 1.</summary>
        public float Zoom = 1f;
        public bool Live { get; private set; }

        float relief;
        Camera view;
        RenderTexture picture;

        /// <summary>
        /// Builds the glass at <paramref name="localPos"/> under <paramref name="parent"/>, of
        /// <paramref name="lensRadius"/>, at <paramref name="minZoom"/>; a
        /// <paramref name="thermal"/> scope shows heat rather than light.
        /// </summary>
        public static WEScope Make(Transform parent, Vector3 localPos, WEGun rifle, Vector3 lensRear, Vector3 lensFront,
            float lensRadius, float eyeRelief, float minZoom, bool thermal)
        {
            if (!parent || lensRadius <= 0f) return null;
            // Named as the rifle expects its optic, so SetWeapon retires it with the model.
            var go = new GameObject("Optic");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var s = go.AddComponent<WEScope>();
            s.Rifle = rifle;
            s.Frame = rifle ? rifle.transform : parent;
            s.LensRear = lensRear;
            s.LensFront = lensFront;
            s.relief = Mathf.Max(0.01f, eyeRelief);
            s.Zoom = Mathf.Max(1f, minZoom);
            s.MuzzleZ = rifle ? rifle.MuzzleLocal.z : lensFront.z;
            if (Application.isBatchMode) return s;

            s.picture = new RenderTexture(512, 512, 16) { name = "WE scope view" };
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = "Glass";
            Object.Destroy(disc.GetComponent<Collider>());
            disc.transform.SetParent(go.transform, false);
            // The cylinder stands on its y: laid along the sight line and pressed flat.
            disc.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            disc.transform.localScale = new Vector3(lensRadius * 2f, 0.0005f, lensRadius * 2f);
            disc.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Unlit/Texture")) { name = "WE scope glass", mainTexture = s.picture };

            s.view = new GameObject("WE scope camera").AddComponent<Camera>();
            s.view.transform.SetParent(go.transform, false);
            s.view.targetTexture = s.picture;
            s.view.enabled = false;
            if (thermal)
            {
                Shader heat = Shader.Find("Hidden/DordaLin/Thermal");
                if (heat) s.view.SetReplacementShader(heat, "RenderType");
                s.view.clearFlags = CameraClearFlags.SolidColor;
                s.view.backgroundColor = Color.black;
            }
            return s;
        }

        void LateUpdate()
        {
            Transform frame = Frame ? Frame : Rifle ? Rifle.transform : transform.parent;
            Camera eye = Camera.main;
            WEBattle battle = WEBattle.Instance;
            WEBrain me = battle ? battle.Possessed : null;
            bool live = frame && eye && Rifle && me && me.Body && me.Body.Rifle == Rifle
                && battle.FirstPerson && battle.AimingDownSights && frame.gameObject.activeInHierarchy;
            Vector3 rear = frame ? frame.TransformPoint(LensRear) : transform.position;
            Vector3 front = frame ? frame.TransformPoint(LensFront) : transform.position;
            // The eye has to be at the back of this glass, within three eye reliefs of the rear
            // lens: a copy seated on the first-person model is looked through, the rifle on the
            // body below it is not.
            if (live) live = Vector3.Distance(eye.transform.position, rear) < relief * 3f + 0.05f;
            Live = live;
            if (live) liveFrame = Time.frameCount;
            if (!view) return;
            view.enabled = live;
            if (!live) return;
            Vector3 line = front - rear;
            view.transform.SetPositionAndRotation(front, Quaternion.LookRotation(line.sqrMagnitude > 1e-8f ? line : frame.forward, frame.up));
            view.fieldOfView = Mathf.Clamp(eye.fieldOfView / Mathf.Max(1f, Zoom), 0.5f, 90f);
            view.nearClipPlane = Mathf.Max(0.01f, (MuzzleZ - LensFront.z) * frame.lossyScale.z);
            view.farClipPlane = eye.farClipPlane;
        }

        void OnDestroy()
        {
            // Copies seated on another frame share the picture of the glass they were copied from.
            if (picture && Rifle && Frame == Rifle.transform) picture.Release();
        }
    }
}
