using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// AVI file writer for WEVideo: Motion-JPEG pictures and, when asked, 16-bit PCM sound, with the
// index at the end. Pictures arrive as RGB24 rows (bottom row first, as Unity reads them) with
// their time; a picture late for its slot is repeated, one early for the next slot is dropped.
public class WEAvi
{
    const uint Keyframe = 0x10;
    const long MaxBytes = 1900L * 1024 * 1024;   // the RIFF sizes are 32-bit: stop well before 2 GB

    readonly FileStream fs;
    readonly BinaryWriter w;
    readonly int width, height, fps, rate, channels;
    readonly bool audio;
    readonly long moviStart;                     // offset of the "movi" list's type, the index's origin
    readonly long avihFrames, videoLength, audioLength, riffSize, moviSize;
    readonly List<uint[]> index = new List<uint[]>();
    Texture2D encoder;
    Color32[] px;
    int frames;                                  // picture slots written, repeats included
    long audioBytes;
    bool full, closed;

    public WEAvi(string path, int width, int height, int fps, int sampleRate, int channels, bool hasAudio)
    {
        this.width = width; this.height = height; this.fps = Mathf.Max(1, fps);
        rate = sampleRate; this.channels = Mathf.Max(1, channels); audio = hasAudio;
        fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        w = new BinaryWriter(fs);
        int blockAlign = this.channels * 2;

        Four("RIFF"); riffSize = fs.Position; w.Write(0u); Four("AVI ");
        Four("LIST"); long hdrl = fs.Position; w.Write(0u); Four("hdrl");
        // Main header.
        Four("avih"); w.Write(56u);
        w.Write((uint)(1000000 / this.fps)); w.Write(0u); w.Write(0u); w.Write(Keyframe);
        avihFrames = fs.Position; w.Write(0u); w.Write(0u); w.Write(audio ? 2u : 1u);
        w.Write((uint)(width * height * 3)); w.Write((uint)width); w.Write((uint)height);
        w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u);
        // The picture stream.
        Four("LIST"); long strl = fs.Position; w.Write(0u); Four("strl");
        Four("strh"); w.Write(56u); Four("vids"); Four("MJPG");
        w.Write(0u); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u);
        w.Write(1u); w.Write((uint)this.fps); w.Write(0u);
        videoLength = fs.Position; w.Write(0u);
        w.Write((uint)(width * height * 3)); w.Write(-1); w.Write(0u);
        w.Write((short)0); w.Write((short)0); w.Write((short)width); w.Write((short)height);
        Four("strf"); w.Write(40u);
        w.Write(40u); w.Write(width); w.Write(height); w.Write((ushort)1); w.Write((ushort)24);
        Four("MJPG"); w.Write((uint)(width * height * 3)); w.Write(0); w.Write(0); w.Write(0u); w.Write(0u);
        EndList(strl);
        // The sound stream: counted in sample frames.
        if (audio)
        {
            Four("LIST"); long strl2 = fs.Position; w.Write(0u); Four("strl");
            Four("strh"); w.Write(56u); Four("auds"); w.Write(0u);
            w.Write(0u); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u);
            w.Write((uint)blockAlign); w.Write((uint)(rate * blockAlign)); w.Write(0u);
            audioLength = fs.Position; w.Write(0u);
            w.Write((uint)(rate * blockAlign)); w.Write(-1); w.Write((uint)blockAlign);
            w.Write((short)0); w.Write((short)0); w.Write((short)0); w.Write((short)0);
            Four("strf"); w.Write(18u);
            w.Write((ushort)1); w.Write((ushort)this.channels); w.Write((uint)rate); w.Write((uint)(rate * blockAlign));
            w.Write((ushort)blockAlign); w.Write((ushort)16); w.Write((ushort)0);
            EndList(strl2);
        }
        EndList(hdrl);
        Four("LIST"); moviSize = fs.Position; w.Write(0u); moviStart = fs.Position; Four("movi");
    }

    void Four(string cc) { w.Write(Encoding.ASCII.GetBytes(cc)); }

    // Writes a list's size, counted from after the size field, at its place.
    void EndList(long sizeAt)
    {
        long end = fs.Position;
        fs.Position = sizeAt; w.Write((uint)(end - sizeAt - 4)); fs.Position = end;
    }

    void Chunk(string id, byte[] data, int length)
    {
        if (full || closed) return;
        if (fs.Position + length + 16L * (index.Count + 2) > MaxBytes) { full = true; Debug.LogWarning("[WE] vidéo : fichier plein, la suite n'est pas enregistrée"); return; }
        index.Add(new uint[] { BitConverter.ToUInt32(Encoding.ASCII.GetBytes(id), 0), Keyframe, (uint)(fs.Position - moviStart), (uint)length });
        Four(id); w.Write((uint)length);
        if (length > 0) w.Write(data, 0, length);
        if ((length & 1) != 0) w.Write((byte)0);
    }

    /// <summary>Sound: interleaved 16-bit samples, little-endian.</summary>
    public void AddAudio(byte[] pcm16)
    {
        if (!audio || pcm16 == null || pcm16.Length == 0) return;
        Chunk("01wb", pcm16, pcm16.Length);
        if (!full) audioBytes += pcm16.Length;
    }

    /// <summary>A picture taken timeUs after the recording began.</summary>
    public void AddFrame(byte[] rgb24, long timeUs)
    {
        if (closed || full || rgb24 == null || rgb24.Length < width * height * 3) return;
        long slot = timeUs * fps / 1000000L;
        // Ahead of its slot by more than one: the slot already has its picture.
        if (slot < frames - 1) return;
        // Late: the last picture stands in for the slots missed (an empty chunk repeats it), at
        // most two seconds of them.
        for (long gap = Math.Min(slot - frames, 2L * fps); gap > 0 && frames > 0; gap--) { Chunk("00dc", null, 0); frames++; }
        if (!encoder) { encoder = new Texture2D(width, height, TextureFormat.RGB24, false); px = new Color32[width * height]; }
        for (int i = 0, j = 0; i < px.Length; i++, j += 3) px[i] = new Color32(rgb24[j], rgb24[j + 1], rgb24[j + 2], 255);
        encoder.SetPixels32(px);
        encoder.Apply();
        byte[] jpg = encoder.EncodeToJPG(85);
        Chunk("00dc", jpg, jpg.Length);
        if (!full) frames++;
    }

    /// <summary>Writes the index and the lengths, and closes the file.</summary>
    public void Close()
    {
        if (closed) return;
        closed = true;
        try
        {
            EndList(moviSize);
            Four("idx1"); w.Write((uint)(index.Count * 16));
            foreach (uint[] e in index) { w.Write(e[0]); w.Write(e[1]); w.Write(e[2]); w.Write(e[3]); }
            long end = fs.Position;
            fs.Position = riffSize; w.Write((uint)(end - 8));
            fs.Position = avihFrames; w.Write((uint)frames);
            fs.Position = videoLength; w.Write((uint)frames);
            if (audio) { fs.Position = audioLength; w.Write((uint)(audioBytes / (channels * 2))); }
            fs.Position = end;
            w.Flush();
        }
        finally
        {
            w.Close();
            if (encoder) UnityEngine.Object.Destroy(encoder);
        }
    }
}
