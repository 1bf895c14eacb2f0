/*
 * Exposes treatment state through statics: Instance and ClosedAt can be set from outside, while
 * Active and Patient are get-only and ActiveFor returns false for any medic.
 */
using UnityEngine;

namespace DordaLin
{
    // A medic working on a patient within reach.
    public sealed class WETreatment : MonoBehaviour
    {
        public static WETreatment Instance { get; set; }

        enum Act { None, Work }

        public static bool Active { get; }
        public static WEBrain Patient { get; }

        public static bool ActiveFor(WEBrain medic) => false;

        public static float ClosedAt { get; set; }

        public static void Show(WEBrain medic, WEBrain patient)
        {
        }

        public void Close()
        {
        }
    }
}
