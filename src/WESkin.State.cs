using System.Collections.Generic;
using UnityEngine;

// Each soldier's skin state: what it shows, its bones and binds, tapes, wounds and the parts of
// the original body it hides.
public partial class WESkin : MonoBehaviour
{
    // 0 hidden, 1 third person, 2 first person (Show). -1 is none yet, so the first Show applies.
    private int mode = -1;
    /// <summary>The squad whose colours this soldier shows, -1 before the first Refresh.</summary>
    public int ShownSquad = -1;
    // Helmet renderers hidden while the helmet is off (Pop, KeepHelmetGone).
    private readonly List<Renderer> helmetHidden = new List<Renderer>();
    // Wound stains on the skin: each one's transform, birth time, first scale and renderer.
    private readonly List<Transform> wounds = new List<Transform>();
    private readonly List<float> woundBorn = new List<float>();
    private readonly List<Vector3> woundScale = new List<Vector3>();
    private readonly List<MeshRenderer> woundRends = new List<MeshRenderer>();
    // The skin bone each body part (or the part behind a grip) moves.
    private readonly Dictionary<Transform, Transform> partBone = new Dictionary<Transform, Transform>();
    // The head's up and forward in its own frame at the rest pose (KeepHeadLevel).
    private Vector3 headUpL, headFwdL;
    private readonly ArmIK[] arms = new ArmIK[2];
    private readonly List<Bind> binds = new List<Bind>();
    // Limb, head and shoulder tape bands, in that order of making.
    private readonly List<MeshRenderer> tapes = new List<MeshRenderer>();
    // The body's own renderers, hidden while the skin shows (Collect, Show).
    private readonly List<Renderer> old = new List<Renderer>();
    private readonly HashSet<Renderer> oldSet = new HashSet<Renderer>();
    // The tape colour last put on the bands; clear, so the first Refresh sets one.
    private Color tapeColor = Color.clear;
    // Time of death, -1 while alive (the body heat fades from it).
    private float deadAt = -1f;
    // The heat last written to the renderers' property block.
    private float heat;
    // Throttle slot 0..7, -1 until first measured.
    private int slot = -1;
    private readonly List<FitTape> fitTapes = new List<FitTape>();
    // AAADiag's timer: -1 unarmed.
    private float aaaDiagAt = -1f;
    private readonly Quaternion[] idleSave = new Quaternion[IdleDst.Length];
    // Tape mask and style last applied (mask * 10 + style), -1 none.
    private int appliedTape = -1;
}
