// Part of the engine stand-in: what each frame shows, for the player's `screen` and `click "text"`.
// IMGUI controls drawn in Repaint and UGUI graphics on screen are recorded with their rects.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class ScreenRecord
    {
        internal struct Entry
        {
            public string Kind;     // "button", "label", "box", "toggle", "field", "image", "text", ...
            public string Text;
            public Rect Rect;       // screen pixels, top-left origin (as GUI)
            public bool Clickable;
            public int Depth;       // larger is on top
        }
        internal static readonly List<Entry> Entries = new List<Entry>();
        internal static List<Entry> Last = new List<Entry>();
        internal static void BeginFrame() { Entries.Clear(); }
        internal static void EndFrame() { Last = new List<Entry>(Entries); }
        internal static void Add(string kind, string text, Rect rect, bool clickable, int depth = 0)
        {
            if (rect.width <= 0f || rect.height <= 0f) return;
            if (rect.xMax < 0f || rect.yMax < 0f || rect.xMin > Screen.width || rect.yMin > Screen.height) return;
            Entries.Add(new Entry { Kind = kind, Text = text ?? "", Rect = rect, Clickable = clickable, Depth = depth });
        }
    }
}
