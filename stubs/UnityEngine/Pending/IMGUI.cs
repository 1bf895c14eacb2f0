// PLACEHOLDER until the IMGUI part of the stand-in lands (deleted then).
namespace UnityEngine { internal static class GUIRunner { internal static void Frame() { } } }
