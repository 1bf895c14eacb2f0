// PLACEHOLDER until the animation part of the stand-in lands (deleted then).
namespace UnityEngine { public class Animator : Behaviour { public void Play(string stateName, int layer, float normalizedTime) { } } }
