// Stand-in for UnityEngine.Event and EventType (Unity engine, IMGUI): the event that OnGUI is
// handling, made by GUIRunner from the frame's input.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel,
        Repaint, Layout, Ignore, Used
    }

    public sealed class Event
    {
        // Set only while OnGUI runs; null elsewhere, as in Unity.
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        internal KeyCode keyCode;
        internal char character;
        internal int button;
        internal Vector2 delta;
        // The pointer in screen pixels, top-left origin.
        internal Vector2 screenMouse;

        // The pointer in the current GUI space: through the inverse of GUI.matrix, then relative to
        // the current group, area or scroll view.
        public Vector2 mousePosition => GUIState.ToLocal(screenMouse);

        public void Use()
        {
            // Unity refuses to use Repaint and Layout events.
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }
    }
}
