// Stand-in for the Unity engine's per-frame media updates: audio playback positions, particle
// simulation, playable graphs on the game clock and the completion of web requests.
namespace UnityEngine
{
    internal static class MediaRunner
    {
        // Called once a frame, after LateUpdate.
        internal static void Frame()
        {
            AudioSource.Tick(Time.unscaledDeltaTime);
            ParticleSystem.TickAll(Time.deltaTime);
            Playables.GraphData.Tick();
            Networking.UnityWebRequest.Tick();
        }
    }
}
