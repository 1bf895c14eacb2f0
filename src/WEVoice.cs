using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// Voice from the other players (messages 124 and 125, and the host's own player): 16-bit mono
// PCM at 8 kHz, played from the speaker's soldier. Near voice is heard in the world around him;
// a squadmate's far voice comes flat, like a radio.
public static class WEVoice
{
    public const int Rate = 8000;

    static readonly Dictionary<WEBrain, AudioSource> mouths = new Dictionary<WEBrain, AudioSource>();

    public static void Receive(WEBrain b, byte[] data, bool far)
    {
        if (!b || data == null || data.Length < 2) return;
        int n = data.Length / 2;
        float[] pcm = new float[n];
        for (int i = 0; i < n; i++) pcm[i] = (short)(data[2 * i] | (data[2 * i + 1] << 8)) / 32768f;
        AudioClip clip = AudioClip.Create("voice", n, 1, Rate, false);
        clip.SetData(pcm, 0);
        AudioSource src = Mouth(b);
        src.spatialBlend = far ? 0f : 1f;
        src.PlayOneShot(clip, 1f);
    }

    // One source per speaking soldier, made on his first word.
    static AudioSource Mouth(WEBrain b)
    {
        AudioSource src;
        if (mouths.TryGetValue(b, out src) && src) return src;
        List<WEBrain> gone = new List<WEBrain>();
        foreach (WEBrain k in mouths.Keys) if (!k) gone.Add(k);
        foreach (WEBrain k in gone) mouths.Remove(k);
        GameObject go = new GameObject("Voice");
        // On the head: a puppet's bones move, not its root.
        WESkeleton sk = b.Body ? b.Body.Body : null;
        go.transform.SetParent(sk && sk.Head ? sk.Head.transform : b.transform, false);
        src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.minDistance = 2f;
        src.maxDistance = 60f;
        src.rolloffMode = AudioRolloffMode.Linear;
        mouths[b] = src;
        return src;
    }
}
