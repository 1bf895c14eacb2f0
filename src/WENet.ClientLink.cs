using System;
using System.IO;
using UnityEngine;

// Client side of the link: ping, loss, render delay and the reusable snapshot buffers.
public partial class WENet : MonoBehaviour
{
    // Once a second: a datagram ping once UDP works, a stream ping (23) until then.
    void ClientPing()
    {
        if (Time.unscaledTime < nextPing) return;
        nextPing = Time.unscaledTime + 1f;
        uint seq = ++pingSeq;
        int stamp = Environment.TickCount;
        if (udpConfirmed && serverUdp != null)
        {
            // [3][token][seq][stamp]: the host echoes the last eight bytes in a 4.
            pingBuf[0] = 3;
            BitConverter.GetBytes(myToken).CopyTo(pingBuf, 1);
            BitConverter.GetBytes(seq).CopyTo(pingBuf, 5);
            BitConverter.GetBytes(stamp).CopyTo(pingBuf, 9);
            SendUdp(serverUdp, pingBuf, 13);
        }
        else Send(server, 23, w => { w.Write(seq); w.Write(stamp); w.Write(false); });
    }

    // An echo came back: the round trip, smoothed.
    void OnPong(int stamp, bool udp)
    {
        int rtt = Environment.TickCount - stamp;
        if (rtt < 0 || rtt > 10000) return;
        // Once datagrams work they are the measure: the stream queues behind the snapshots.
        if (!udp && udpConfirmed && lastPong >= 0f) return;
        lastPong = Time.unscaledTime;
        PingMs = PingMs < 0f ? rtt : Mathf.Lerp(PingMs, rtt, 0.2f);
    }

    // Every soldier snapshot: which host ticks arrived (a tick split over several packets counts once).
    void CountTick(uint t)
    {
        int i = (int)(t & 255);
        if (lossInit && tickSeen[i] == t) return;
        tickSeen[i] = t;
        lossGot[lossAt]++;
        // The first tick, or a jump of more than ten seconds, starts the count afresh.
        if (!lossInit || t > tickTop + 200u || t + 200u < tickTop) { tickTop = t; lossExp[lossAt]++; lossInit = true; }
        else if (t > tickTop) { lossExp[lossAt] += (int)(t - tickTop); tickTop = t; }
    }

    // Once a second: the share of ticks lost over the last ten seconds.
    void LossWindow()
    {
        if (Time.unscaledTime < nextLoss) return;
        nextLoss = Time.unscaledTime + 1f;
        int exp = 0, got = 0;
        for (int k = 0; k < lossExp.Length; k++) { exp += lossExp[k]; got += lossGot[k]; }
        LossPct = exp >= 20 ? Mathf.Clamp(100f * (exp - got) / exp, 0f, 100f) : -1f;
        lossAt = (lossAt + 1) % lossExp.Length;
        lossExp[lossAt] = lossGot[lossAt] = 0;
    }

    // Once a frame: soldiers are drawn this far behind the host, just over how late their
    // snapshots run, eased so the puppets do not jump.
    void UpdateSoldierDelay()
    {
        if (delayFrame == Time.frameCount) return;
        delayFrame = Time.frameCount;
        float want = Mathf.Clamp(soldLate + 0.06f, 0.1f, 0.4f);
        SoldierDelay = Mathf.Lerp(SoldierDelay, want, Mathf.Min(1f, Time.unscaledDeltaTime * 2f));
    }

    // Samples are pooled per puppet.
    Sample NewSample(Puppet pp, int parts)
    {
        Sample s = pp.Free.Count > 0 ? pp.Free.Pop() : new Sample();
        if (s.Pos == null || s.Pos.Length != parts) { s.Pos = new Vector3[parts]; s.Rot = new Quaternion[parts]; }
        s.T = 0f;
        s.Veh = null;
        return s;
    }

    void Recycle(Puppet pp, Sample s)
    {
        if (s != null && pp.Free.Count < 16) pp.Free.Push(s);
    }

    /// <summary>A reused reader over one packet, past its type byte.</summary>
    BinaryReader Reader(PacketReader pr, byte[] data)
    {
        pr.Ms.SetLength(0);
        pr.Ms.Write(data, 0, data.Length);
        pr.Ms.Position = 1;
        if (pr.R == null) pr.R = new BinaryReader(pr.Ms);
        return pr.R;
    }
}
