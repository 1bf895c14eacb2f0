/*
 * Holds server-side state for each player and each network connection. WEPlayer carries identity,
 * team and loadout, drone controls, spawn timing and per-action counters. WEConn ties a TCP client
 * and stream to an optional UDP endpoint, with an outgoing byte queue, a lock object, a wake
 * signal and a writer thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

public partial class WEPlayer {
  public int Id;
  public string Name = "Player";
  public int Team, Squad, Jacket, Helmet, Vest;
  public string Role = "Rifleman";
  public string Primary = "ak74", Pistol = "g17";
  public bool Ready, Joined;
  public float SpawnRetryAt;
  public WEConn Conn;
  public bool AdminAsked, Admin;
  public int SquadNo;
  public WEBrain Soldier;
  public WEInput Pending;
  public bool SemiAuto;
  public bool HasDrone;
  public string Ip = "", Device = "", Pid = "", Clan = "";
  public bool DroneBoost;
  public float DroneYaw, DronePitch;
  public Vector3 DroneStick;
  public bool DroneAcro;
  public Quaternion DroneAtt = Quaternion.identity;
  public float DroneThr;
  public float DeadSince = -1f;
  public bool HasInput;
  public float TriggerPulled = -10f;
  public int CodeTries;
  public int Carry;
  public string SpawnChoice;
  public int Gear;
  public uint LastSeq;
  public bool ActInit;
  public readonly byte[] ActCount = new byte[7];
  /// <summary>
  /// Seven timestamps pair with the seven ActCount slots; starting at -100 makes each one read as
  /// long past.
  /// </summary>
  public readonly float[] ActStamp = new float[] { -100, -100, -100, -100, -100, -100, -100 };
  public byte WeapCount;
  public bool OneInit;
  /// <summary>
  /// The class is partial, so these fields may be combined with members declared elsewhere.
  /// </summary>
  public readonly byte[] OneCount = new byte[5];
  public float FirstWait = -1f;
  public string Silenced = "";
}

public class WEConn {
  public TcpClient Tcp;
  public NetworkStream Stream;
  public WEPlayer Player;
  public IPEndPoint Udp;
  public int Token;
  public bool Closed;
  public bool UdpAck;
  public int UdpIn, TcpIn;
  /// <summary>
  /// Being readonly, this lock object never changes while other threads hold it.
  /// </summary>
  public readonly object SendLock = new object();
  public readonly Queue<byte[]> SendQ = new Queue<byte[]>();
  public int QBytes;
  public AutoResetEvent SendSignal;
  public Thread Writer;
  /// <summary>
  /// Volatile, so a thread reading this flag sees the latest write.
  /// </summary>
  public volatile bool Flushing;
  public float LastIn = -1f;
}
