// Stand-in for UnityEngine.Microphone (Unity engine): the machine's one microphone hears the sound
// file that the player is given (`--mic FILE`, a 16-bit PCM WAV), from the moment recording starts,
// in the run's simulated time; after the file's end it hears silence. Without a file there is no
// microphone, and Start gives null.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Microphone
    {
        internal static string Feed;

        static AudioClip clip;
        static float[] heard;
        static int length, rate, written;
        static float since;

        // Records into a looping clip of lengthSec seconds at frequency.
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (Feed == null) return null;
            heard = Read(Feed, frequency);
            length = lengthSec * frequency;
            rate = frequency;
            written = 0;
            since = Time.realtimeSinceStartup;
            return clip = AudioClip.Create("Microphone", length, 1, frequency, false);
        }

        // Where the recording is in the clip; what it has heard up to now is written there first.
        public static int GetPosition(string deviceName)
        {
            if (clip == null) return 0;
            int now = (int)((Time.realtimeSinceStartup - since) * rate);
            written = Math.Max(written, now - length);
            if (now > written)
            {
                var part = new float[now - written];
                for (int i = 0; i < part.Length; i++) part[i] = written + i < heard.Length ? heard[written + i] : 0f;
                clip.SetData(part, written % length);
            }
            written = now;
            return now % length;
        }

        public static void End(string deviceName) { clip = null; }

        // The file's first channel, taken at the recording's rate.
        static float[] Read(string path, int frequency)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            r.ReadBytes(12);
            int channels = 1, fileRate = frequency;
            while (true)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = r.ReadBytes(size);
                    channels = BitConverter.ToInt16(fmt, 2);
                    fileRate = BitConverter.ToInt32(fmt, 4);
                }
                else if (id == "data")
                {
                    byte[] pcm = r.ReadBytes(size);
                    int frames = pcm.Length / (2 * channels);
                    var samples = new float[(int)((long)frames * frequency / fileRate)];
                    for (int i = 0; i < samples.Length; i++)
                        samples[i] = BitConverter.ToInt16(pcm, (int)((long)i * fileRate / frequency) * 2 * channels) / 32768f;
                    return samples;
                }
                else r.ReadBytes(size + (size & 1));
            }
        }
    }
}
