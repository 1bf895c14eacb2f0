// Stand-in for the Input System package's UnityEngine.InputSystem.UI and .HID namespaces: the game
// imports them but uses nothing from them, so they only need to exist.
namespace UnityEngine.InputSystem.UI { internal static class NamespaceAnchor { } }
namespace UnityEngine.InputSystem.HID { internal static class NamespaceAnchor { } }
