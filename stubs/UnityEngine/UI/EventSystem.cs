// Stand-in for uGUI's EventSystem and StandaloneInputModule (Unity UI package) and for
// UnityEngine.Events' UnityEvent/UnityAction: each frame the current event system's input module
// raycasts the pointer (mouse, or touches when there are any) into the screen-space canvases
// and clicks the button released over the one that took the press.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour, IEngineBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        // The first enabled event system is the one that processes input.
        internal static EventSystem current => systems.Count > 0 ? systems[0] : null;

        // Per pointer (-1 the mouse, else the finger id): the button that took the press.
        readonly Dictionary<int, Button> pressed = new Dictionary<int, Button>();

        void Update()
        {
            if (current != this) return;
            var module = go.GetComponent<StandaloneInputModule>();
            if (module == null || !module.isActiveAndEnabled) return;
            UIScene scene = null;
            if (Input.touchCount > 0)
            {
                foreach (var t in Input.touches)
                {
                    if (t.phase != TouchPhase.Began && t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled) continue;
                    scene ??= UIScene.Build();
                    Pointer(scene, t.fingerId, t.position, t.phase == TouchPhase.Began, t.phase != TouchPhase.Began);
                }
            }
            else if (Input.mousePresent && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0)))
            {
                scene = UIScene.Build();
                Pointer(scene, -1, Input.mousePosition, Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
            }
        }

        // Press: the button above the top-most raycast target takes it. Release: a click when the
        // button above the target now under the pointer is the one that took the press.
        void Pointer(UIScene scene, int id, Vector2 position, bool down, bool up)
        {
            if (down) pressed[id] = UIScene.ClickHandler(scene.Raycast(position));
            if (!up) return;
            pressed.TryGetValue(id, out var press);
            pressed.Remove(id);
            if (press == null || UIScene.ClickHandler(scene.Raycast(position)) != press) return;
            try { press.Click(); }
            catch (Exception e) { Debug.LogException(e, press); }
        }

        // A copy starts with no pointer pressed.
        internal override void CopyState(Component source, Func<object, object> remap) => enabledRaw = ((Behaviour)source).enabledRaw;

        void IEngineBehaviour.OnEngineEnable() { if (!systems.Contains(this)) systems.Add(this); }
        void IEngineBehaviour.OnEngineDisable() { systems.Remove(this); pressed.Clear(); }
        void IEngineBehaviour.OnEngineDestroy() => systems.Remove(this);
    }

    // The input module that feeds the event system from the mouse and touches.
    public class StandaloneInputModule : UIBehaviour { }
}
