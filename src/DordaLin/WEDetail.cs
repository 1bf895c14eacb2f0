using UnityEngine;

namespace DordaLin
{
    /// <summary>Distance checks for level of detail, measured from the main camera and scaled
    /// by its zoom.</summary>
    public static class WEDetail
    {
        private static int frame = -1;
        private static float zoom = 1f;
        private static Camera cam;
        private static Vector3 eye;

        public static bool Near(Vector3 point, float metres)
        {
            // Camera, position and zoom are read once per frame and shared by every call.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                cam = Camera.main;
                if (cam)
                {
                    eye = cam.transform.position;
                    // Zoom is 1 at a 60° field of view. At 30° it is tan 15°/tan 30° ≈ 0.46, which
                    // roughly doubles the range. Zoom is floored at 0.05.
                    zoom = Mathf.Max(0.05f, Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) /
                        Mathf.Tan(30f * Mathf.Deg2Rad));
                }
            }

            // Without a main camera everything counts as near.
            if (!cam)
            {
                return true;
            }

            // A narrower field of view or a built-in scope's magnification widens the range.
            var range = metres / zoom * WEBuiltinScope.Magnifying;
            return (point - eye).sqrMagnitude < range * range;
        }
    }
}
