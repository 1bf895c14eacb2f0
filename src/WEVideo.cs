using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

// Video recording of a match on desktop: pictures copied off the graphics card and the game's sound are written into an AVI file
// in the Videos\DordaLin folder. Where recording is not available, Begin returns null and the rest of the game goes on as before.

public class WEVideo
{
    public const int W = 768, H = 432, Fps = 15;   // default picture size and pictures per second
    public const float MaxSeconds = 180f;                                                        // 3 minutes max

    Material yuvMat;
    RenderTexture yuvRt;
    readonly Stopwatch clock = new Stopwatch();
    public int Width = W, Height = H;
    string name;
    int fpsNow = Fps;
    string file; // full path of the video file

    RenderTexture small;
    Texture2D read;
    float next;
    public float Since { get; private set; }

    WEAvi avi;      // the AVI writer

    int rate, chans, pcRate = 48000;
    long latencyUs = -1;  // sound output latency; measured once
    readonly List<short> pcm = new List<short>(48000);   // sound not yet written to the file (interleaved stereo)
    readonly object pcmLock = new object();
    long audioStartUs = -1;  // sound clock start
    long samplesSent, samplesIn;                                                                  // sound samples written / received
    int pending;   // pictures requested from the graphics card that have not arrived yet

    static bool Pc { get { return !Application.isMobilePlatform && !Application.isBatchMode; } }
    public static bool Supported { get { return Pc; } } // video is desktop-only

    /// <summary>
    /// Returns null with the reason in why when recording is unsupported or setup throws; on a
    /// throw, textures already made are released first.
    /// </summary>
    public static WEVideo Begin(string tag, out string why, int width = W, int height = H, int fps = Fps)
    {
        why = "";
        if (!Supported) { why = "Video recording is not available here"; return null; }
        WEVideo v = new WEVideo { Width = width, Height = height };
        // Clamps to 10..60 first (5 becomes 10, 120 becomes 60); the lines below then raise the
        // result to at least 30.
        v.fpsNow = Mathf.Clamp(fps, 10, 60);
        try
        {
            v.name = "DordaLin_" + tag + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
            v.file = Path.Combine(Application.temporaryCachePath, v.name);
            v.Width = 1280; v.Height = 720;
            v.fpsNow = Mathf.Max(30, v.fpsNow);  // smooth video: at least 30 pictures a second

            // Save straight to the Videos\DordaLin folder on this PC (Documents if there is none), so the videos are easy to find.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (string.IsNullOrEmpty(docs)) docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string folder = Path.Combine(docs, "DordaLin");
            // Does nothing if the folder already exists; a failure here lands in the catch and
            // Begin returns null.
            Directory.CreateDirectory(folder);
            // Only the extension changes, to match the AVI writer; the tag and time stamp in the
            // name stay.
            v.name = Path.ChangeExtension(v.name, ".avi");
            v.file = Path.Combine(folder, v.name);

            // Read here so the file header carries the same rate the sound data arrives at.
            v.pcRate = AudioSettings.outputSampleRate;     // the game's sound sample rate
            v.small = new RenderTexture(v.Width, v.Height, 0, RenderTextureFormat.ARGB32);
            v.read = new Texture2D(v.Width, v.Height, TextureFormat.RGB24, false);
            v.Since = Time.unscaledTime;   // real time, regardless of Time.timeScale
            v.clock.Start();
            return v;
        }
        catch (Exception e) { why = "Video failed: " + e.Message; Debug.LogWarning("[WE] vidéo : " + e); v.Dispose(); return null; }
    }

    public bool Due { get { return Time.unscaledTime >= next; } }  // uses real time — the game's slow motion does not move the clock

    // Recording clock in microseconds: real time since Begin.
    long ClockUs { get { return clock.ElapsedTicks * 1000000L / Stopwatch.Frequency; } }

    // Sound output latency from the DSP buffer size, at most 150 ms.
    long LatencyUs
    {
        get
        {
            if (latencyUs < 0)
            {
                int length, count;
                AudioSettings.GetDSPBufferSize(out length, out count);
                // Example: 1024 samples × 4 buffers at 48000 Hz = 85333 µs. Max(1, …) keeps a zero
                // count or rate from dividing by zero.
                latencyUs = (long)length * Mathf.Max(1, count) * 1000000L / Mathf.Max(1, AudioSettings.outputSampleRate);
                latencyUs = Math.Min(latencyUs, 150000L);
            }
            return latencyUs;
        }
    }

    public bool HasAudio { get; private set; }

    // Lets the game's sound go into the video; only before the file has been opened.
    public void EnableAudio()
    {
        // Once the file is open its header already says whether there is sound, so enabling later
        // is ignored.
        if (!Pc || avi != null) return;
        rate = pcRate; chans = 2; HasAudio = true;
    }

    // Called with the game's sound: converts it to 16-bit stereo and keeps it in step with the recording clock,
    // filling gaps with silence (at most two seconds) and dropping sound that runs ahead of the pictures.
    public void PushAudio(float[] data, int channels)
    {
        // May run alongside FlushAudio, so everything touching pcm and the counters stays inside
        // pcmLock.
        if (!HasAudio || data == null || channels <= 0) return;
        long us = ClockUs;
        int n = data.Length / channels;
        lock (pcmLock)
        {
            // The first block fixes the sound clock: its start is set back by the block's length,
            // so the block ends now. 1024 frames at 48000 Hz is 21333 µs.
            if (audioStartUs < 0) { audioStartUs = Math.Max(0, us - n * 1000000L / Mathf.Max(1, rate)); samplesIn = 0; }
            // Example: 2 s after the start at 48000 Hz, 96000 samples are due.
            long due0 = (us - audioStartUs) * rate / 1000000L;      // samples the clock says should exist by now
            long buffered = samplesIn + n;                          // samples we would have after this block
            long cap = rate / 10;                                   // a tenth of a second of slack
            // At 48000 Hz the slack is 4800 samples. A dropped block is not counted in samplesIn.
            if (buffered - due0 > cap) return;                      // too far ahead of the pictures: drop this block
            // Two zeros per padded sample, because pcm is always stored as stereo pairs.
            if (due0 - buffered > cap) { long pad = Math.Min(due0 - buffered, rate * 2L); for (long k = 0; k < pad; k++) { pcm.Add(0); pcm.Add(0); } samplesIn += pad; }  // behind the pictures: fill the gap with silence, at most two seconds
            // The limit counts shorts, not frames: 48000 × 2 × 6 = 576000.
            if (pcm.Count > rate * chans * 6) return;               // more than six seconds waiting: drop
            for (int i = 0; i < data.Length; i += channels)
            {
                // Mono is copied to both sides; channels beyond the second are skipped.
                float l = data[i], r = (channels > 1) ? data[i + 1] : l;
                // The clamp keeps the product inside the short range: 1.0 gives 32767.
                pcm.Add((short)(Mathf.Clamp(l, -1f, 1f) * 32767f));
                pcm.Add((short)(Mathf.Clamp(r, -1f, 1f) * 32767f));
            }
            samplesIn += n;
        }
    }

    public void FlushAudio()
    {
        if (!HasAudio) return;

        // Take the collected sound INSIDE the lock, because the game may be adding to pcm at the same time;
        // converting and writing happen outside the lock so that the game is never kept waiting.
        short[] take;
        lock (pcmLock) { if (pcm.Count == 0) return; take = pcm.ToArray(); pcm.Clear(); }

        byte[] bytes = new byte[take.Length * 2];
        Buffer.BlockCopy(take, 0, bytes, 0, bytes.Length);
        // Frames, i.e. stereo pairs, not shorts.
        int n = take.Length / chans;
        samplesSent += n;
        // Sound can open the file before any picture has arrived.
        OpenAvi();
        if (avi != null) avi.AddAudio(bytes);
    }

    public void Frame(RenderTexture src)
    {
        // At most three copies in flight; pictures due while three are waiting are skipped.
        if (!src || !Due || pending >= 3) return;
        // Next picture one step after the last one; if we fell behind, half a step from now.
        next = Mathf.Max(next + 1f / fpsNow, Time.unscaledTime + 0.5f / fpsNow);
        long us = ClockUs;   // the picture's time NOW (the copy may arrive later)

        // Shrink the picture on the graphics card, then read it back: asynchronously where supported, otherwise directly.
        try
        {
            Graphics.Blit(src, small);
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                pending++;
                AsyncGPUReadback.Request(small, 0, TextureFormat.RGB24, rq =>
                {
                    // Decremented before the error check, so a failed copy still frees its slot.
                    pending--;
                    // The texture may already be destroyed by Dispose when the copy arrives.
                    if (rq.hasError || !small) return;
                    Send(rq.GetData<byte>(0).ToArray(), us);
                });
            }
            else
            {
                RenderTexture old = RenderTexture.active; RenderTexture.active = small;
                // The previous active target is restored so other rendering is not redirected.
                read.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false); RenderTexture.active = old;
                Send(read.GetRawTextureData(), us);
            }
        }
        catch (Exception e) { Debug.LogWarning("[WE] vidéo (image) : " + e.Message); }
    }

    void Send(byte[] rgb, long us)
    {
        // Incomplete buffers are dropped; at 1280×720 a picture needs 2764800 bytes.
        if (rgb == null || rgb.Length < Width * Height * 3) return;
        OpenAvi();
        if (avi != null) { avi.AddFrame(rgb, us); Frames++; }
    }

    public int Frames { get; private set; }
    public float Elapsed { get { return Time.unscaledTime - Since; } }

    // Ends the recording and returns a message for the player.
    public string End()
    {
        string avisErr = "";
        // The flush has to come before HasAudio is cleared, since FlushAudio does nothing once it
        // is false.
        try { FlushAudio(); } catch { } HasAudio = false;
        // Copies still in flight call Send while we wait, so their pictures get into the file
        // before Close.
        try { AsyncGPUReadback.WaitAllRequests(); } catch { } // finish pending copies from the card before we finalize the clip

        // With no picture or sound ever received, no file was opened.
        try { if (avi != null) avi.Close(); else avisErr = "no image"; }
        catch (Exception e) { avisErr = e.Message; }
        Dispose();

        // Length from the picture count: 900 pictures at 30 fps gives 30 s.
        int sec = Mathf.RoundToInt(Frames / (float)fpsNow);
        if (Pc && avisErr.Length == 0) return (WELang.French ? "Vidéo enregistrée : " : "Video saved: ") + file + " (" + sec + " s)";
        Debug.Log("[WE] vidéo " + name + " : " + Frames + " images" + (avisErr.Length > 0 ? " — " + avisErr : " (galerie)"));
        return avisErr.Length == 0 ? (WELang.French ? "Vidéo enregistrée dans la galerie (" : "Video saved to the gallery (") + sec + " s)"
            : (WELang.French ? "Vidéo impossible : " : "Video failed: ") + avisErr;
    }

    void Dispose()
    {
        if (small) { small.Release(); UnityEngine.Object.Destroy(small); small = null; }
        if (yuvRt) { yuvRt.Release(); UnityEngine.Object.Destroy(yuvRt); yuvRt = null; }
        if (yuvMat) { UnityEngine.Object.Destroy(yuvMat); yuvMat = null; }
        if (read) { UnityEngine.Object.Destroy(read); read = null; }
    }

    // Opens the video file on the first picture or sound: its size, rate and sound settings go into the file's header. Desktop only.
    void OpenAvi()
    {
        // Opens at most once; size, rate and sound settings are fixed from then on.
        if (avi == null && Pc) avi = new WEAvi(file, Width, Height, fpsNow, pcRate, 2, HasAudio);
    }
}
