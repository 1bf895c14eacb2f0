/*
 * A Unity component holding a camera-render flag and a visibility property, paired with WEBattle
 * on the same GameObject.
 */
namespace DordaLin {
    using UnityEngine;
    /// <summary>
    /// When this component is added, Unity also adds a WEBattle if the GameObject lacks one.
    /// </summary>
    [RequireComponent(typeof(WEBattle))]
    public sealed class WEBattleUi : MonoBehaviour {
        [Tooltip("Draw the interface through the camera (only for screenshots): in play it is an overlay on top of everything, so nothing in front of the camera can cover or flicker it.")]
        public bool RenderWithCamera;
        public bool Visible { get; set; }

        public void Build() { }
    }
}
