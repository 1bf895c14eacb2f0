// PLACEHOLDER until the UGUI part of the stand-in lands (deleted then).
namespace UnityEngine
{
    internal static class UIRunner { internal static void Frame() { } }
    public class RectTransform : Transform { }
}
