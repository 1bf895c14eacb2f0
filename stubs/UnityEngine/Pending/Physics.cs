// PLACEHOLDER until the physics part of the stand-in lands (deleted then).
namespace UnityEngine { internal static class PhysicsRunner { internal static void Step() { } } }
