// Part of the engine stand-in: runs IMGUI once a frame as the Unity player does. Each input event
// of the frame, then Repaint, goes to every enabled script with OnGUI; each script gets a Layout
// pass (unless useGUILayout is off) right before the event itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class GUIRunner
    {
        internal static void Frame()
        {
            GUIState.Prune();
            var scripts = Engine.WithOnGUI().ToList();
            var events = new List<Event>();
            foreach (var raw in InputState.Events) events.Add(FromRaw(raw));
            var touch = FromTouch();
            if (touch != null) events.Add(touch);
            try
            {
                foreach (var e in events) Dispatch(scripts, e, true);
                GUIState.DrawOrder = 0;
                Dispatch(scripts, new Event { type = EventType.Repaint, screenMouse = ToGui(InputState.MousePosition) }, false);
            }
            finally
            {
                Event.current = null;
                GUIState.EndScript();
            }
        }

        // Screen pixels with a bottom-left origin (Input) to GUI space's top-left origin.
        static Vector2 ToGui(Vector2 p) => new Vector2(p.x, Screen.height - p.y);

        static Event FromRaw(InputState.RawEvent raw)
        {
            var e = new Event { screenMouse = ToGui(InputState.MousePosition) };
            switch (raw.Kind)
            {
                case InputState.EventKind.KeyDown: e.type = EventType.KeyDown; e.keyCode = raw.Key; e.character = raw.Character; break;
                case InputState.EventKind.KeyUp: e.type = EventType.KeyUp; e.keyCode = raw.Key; break;
                case InputState.EventKind.MouseDown: e.type = EventType.MouseDown; break;
                case InputState.EventKind.MouseUp: e.type = EventType.MouseUp; break;
                case InputState.EventKind.MouseMove: e.type = EventType.MouseMove; break;
                case InputState.EventKind.MouseDrag: e.type = EventType.MouseDrag; break;
                // Unity's wheel delta is about 3 per notch, positive downwards.
                case InputState.EventKind.Scroll: e.type = EventType.ScrollWheel; e.delta = new Vector2(raw.Delta.x, -raw.Delta.y) * 3f; return e;
            }
            if (raw.Kind != InputState.EventKind.KeyDown && raw.Kind != InputState.EventKind.KeyUp)
            {
                e.screenMouse = ToGui(raw.Mouse);
                e.button = raw.Button;
                e.delta = new Vector2(raw.Delta.x, -raw.Delta.y);
            }
            return e;
        }

        // On touch screens IMGUI sees the first touch as the left mouse button.
        static Event FromTouch()
        {
            if (InputState.Touches.Count == 0) return null;
            var t = InputState.Touches[0];
            EventType type;
            switch (t.phase)
            {
                case TouchPhase.Began: type = EventType.MouseDown; break;
                case TouchPhase.Moved: type = EventType.MouseDrag; break;
                case TouchPhase.Ended: case TouchPhase.Canceled: type = EventType.MouseUp; break;
                default: return null;
            }
            return new Event { type = type, screenMouse = ToGui(t.position), delta = new Vector2(t.deltaPosition.x, -t.deltaPosition.y) };
        }

        // Repaint goes from the highest GUI.depth down, so lower depths end on top; input goes the
        // other way, top first, and stops at the script that uses it.
        static void Dispatch(List<MonoBehaviour> scripts, Event e, bool input)
        {
            var order = scripts.Select((s, i) => (s, i)).OrderByDescending(x => GUIState.DepthOf(x.s)).ThenBy(x => x.i).Select(x => x.s).ToList();
            if (input) order.Reverse();
            var type = e.type;
            foreach (var mb in order)
            {
                if (e.type == EventType.Used) break;
                if (!mb.isActiveAndEnabled) continue;
                Call(mb, e);
            }
            // A press that no control let go of does not stay hot; a press that no control took
            // ends text editing.
            if (type == EventType.MouseUp) GUIState.HotControl = 0;
            if (type == EventType.MouseDown && e.type != EventType.Used) GUIState.KeyboardControl = 0;
        }

        static void Call(MonoBehaviour mb, Event e)
        {
            Event.current = e;
            bool layout = mb.useGUILayout;
            if (layout)
            {
                var real = e.type;
                e.type = EventType.Layout;
                GUIState.BeginScript(mb);
                Layout.BeginLayoutPass();
                Engine.CallOnGUI(mb);
                Layout.EndLayoutPass();
                e.type = real;
            }
            GUIState.BeginScript(mb);
            Layout.BeginEventPass(layout);
            Engine.CallOnGUI(mb);
            Layout.EndCall();
            GUIState.EndScript();
        }
    }
}
