using UnityEngine;

public partial class WEPhone
{
    // Hands what the listener hears to the recording: it sits on the listener's object, where the
    // game's mixed sound passes (on the sound thread, so it holds the recording, not the phone).
    sealed class Ears : MonoBehaviour
    {
        static WEVideo to;

        internal static void Hear(WEVideo rec)
        {
            to = rec;
            AudioListener l = FindFirstObjectByType<AudioListener>();
            if (l && !l.GetComponent<Ears>()) l.gameObject.AddComponent<Ears>();
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            WEVideo r = to;
            if (r != null) r.PushAudio(data, channels);
        }
    }
}
