using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The trench battlefield: layout tables for lanes, strips, belts,
/// trenches and wrecks, plus the mesh batching used to build it.
/// </summary>
public static partial class WETrenchField
{
    static bool AndriDug = true;

    /// <summary>
    /// One width per polyline in AndriivkaRoads, matched by index, so both tables must keep nine
    /// entries in the same order; the last four roads take NoDigMargin instead of a fixed width.
    /// </summary>
    static readonly float[] AndriivkaRoadW =
        { 6f, 5f, 5f, 5f, 5f, NoDigMargin, NoDigMargin, NoDigMargin, NoDigMargin };
    /// <summary>
    /// Polylines of 2D points that meet by sharing exact coordinates: the first three all start at
    /// (828,-16.8), (124.3,15.3) ends roads 0 and 3 and starts roads 4 and 8, road 5 ends where
    /// road 6 starts, and road 6 ends where road 7 starts, so moving a shared point means editing
    /// every entry that repeats it.
    /// </summary>
    static readonly Vector2[][] AndriivkaRoads =
    {
        new[] { new Vector2(828f,-16.8f), new Vector2(684f,-10.8f), new Vector2(492f,-7.2f),
                new Vector2(324f,0f), new Vector2(144f,7.2f), new Vector2(124.3f,15.3f) },
        new[] { new Vector2(828f,-16.8f), new Vector2(774f,36f),
                new Vector2(714f,93f), new Vector2(661.2f,145.2f) },
        new[] { new Vector2(828f,-16.8f), new Vector2(829.2f,-48f), new Vector2(830.4f,-87f) },
        new[] { new Vector2(115.1f,144f), new Vector2(126.8f,113.4f), new Vector2(132.7f,91.8f),
                new Vector2(135.2f,72f), new Vector2(131.9f,50.4f), new Vector2(124.3f,15.3f) },
        new[] { new Vector2(124.3f,15.3f), new Vector2(121f,-14.4f), new Vector2(115.1f,-20.7f),
                new Vector2(79.8f,-16.2f), new Vector2(67.2f,-25.2f), new Vector2(64.7f,-33.8f) },
        new[] { new Vector2(131.9f,90.9f), new Vector2(86.5f,101.7f), new Vector2(42.8f,113.4f),
                new Vector2(27.7f,119.7f) },
        new[] { new Vector2(27.7f,119.7f), new Vector2(28.6f,82.8f) },
        new[] { new Vector2(28.6f,82.8f), new Vector2(71.4f,70.2f),
                new Vector2(131.9f,50.4f) },
        new[] { new Vector2(124.3f,15.3f), new Vector2(59.6f,43.2f),
                new Vector2(-5f,70.2f), new Vector2(-3.4f,72.9f) }
    };

    // ---- Zigzag strips ----
    static float[] StripRoadW = AndriivkaRoadW;
    /// <summary>
    /// StripRoadW and StripRoads are writable fields that start out holding the same array objects
    /// as the Andriivka tables, not copies, so changing an element through either name changes
    /// both, while assigning a new array to a Strip field leaves the Andriivka tables as they are.
    /// </summary>
    static Vector2[][] StripRoads = AndriivkaRoads;
    /// <summary>
    /// Widths for the five StripBelts polylines, matched by index.
    /// </summary>
    static readonly float[] StripBeltW = { 7.5f, 7.5f, NoDigMargin, 3.8f, 5f };
    /// <summary>
    /// Belts 0 and 1 follow one line in sequence, leaving a gap between x 513 and 496.8 where
    /// neither has points.
    /// </summary>
    static readonly Vector2[][] StripBelts = new[]
    {
        new[] { new Vector2(807f,-0.6f), new Vector2(684f,3f), new Vector2(513f,6.6f) },
        new[] { new Vector2(496.8f,7.8f), new Vector2(324f,14.4f), new Vector2(147f,20.4f) },
        new[] { new Vector2(805.2f,129.6f), new Vector2(799.2f,78f), new Vector2(792f,28.8f) },
        new[] { new Vector2(847.2f,-20.4f), new Vector2(843.6f,-54f), new Vector2(840f,-82.8f) },
        new[] { new Vector2(43.2f,-79.2f), new Vector2(12f,-42f), new Vector2(-16.8f,-10.8f) }
    };
    /// <summary>
    /// Entry 5 closes on itself: its first and last points are both (475.2,-12), giving a loop of
    /// eight distinct points; the first three entries are single straight segments of two points.
    /// </summary>
    static readonly Vector2[][] StripTrenches = new[]
    {
        new[] { new Vector2(795f,-5.4f), new Vector2(693f,-3f) },
        new[] { new Vector2(666f,-1.8f), new Vector2(537f,1.2f) },
        new[] { new Vector2(468f,2.4f), new Vector2(384f,5.4f) },
        new[] { new Vector2(193.2f,28.8f), new Vector2(174f,33.6f), new Vector2(157.2f,35.4f),
                new Vector2(154.2f,27.6f) },
        new[] { new Vector2(187.2f,-1.2f), new Vector2(162f,-1.8f), new Vector2(145.2f,-4.8f),
                new Vector2(143.4f,-19.8f) },
        new[] { new Vector2(475.2f,-12f), new Vector2(464.4f,-13.2f), new Vector2(458.4f,-21f),
                new Vector2(448.8f,-13.2f), new Vector2(441f,-18.6f), new Vector2(444.6f,-27.6f),
                new Vector2(460.8f,-29.4f), new Vector2(472.8f,-24f), new Vector2(475.2f,-12f) }
    };
    /// <summary>
    /// Parallel with StripLaneSide: entry i pairs a value with a side sign of +1 or -1, and the
    /// first two entries share the value 5 with opposite signs. Every value is below nine, the
    /// length of StripRoads.
    /// </summary>
    static readonly int[] StripLaneRoad = { 5, 5, 7, 8 };
    static readonly int[] StripLaneSide = { 1, -1, -1, -1 };

    /// <summary>
    /// Widths for the eight LifeBelts polylines by index: the first four run mostly along x and
    /// take 5, the last four run mostly along the second coordinate and take 3.8.
    /// </summary>
    static readonly float[] LifeBeltW = { 5f, 5f, 5f, 5f, 3.8f, 3.8f, 3.8f, 3.8f };
    /// <summary>
    /// Belts 0 and 1, and belts 2 and 3, continue one another with gaps of 20 and 25 units in x
    /// (405 to 385, 470 to 445); entry 5 takes HamletBack as the second coordinate of its first
    /// point.
    /// </summary>
    static readonly Vector2[][] LifeBelts = new[]
    {
        new[] { new Vector2(640f,104f), new Vector2(520f,106f), new Vector2(405f,108f) },
        new[] { new Vector2(385f,108f), new Vector2(270f,110f), new Vector2(165f,112f) },
        new[] { new Vector2(800f,-70f), new Vector2(640f,-69f), new Vector2(470f,-67f) },
        new[] { new Vector2(445f,-67f), new Vector2(300f,-68f), new Vector2(160f,-70f) },
        new[] { new Vector2(332f,30f), new Vector2(330f,66f), new Vector2(328f,100f) },
        new[] { new Vector2(548f,HamletBack), new Vector2(546f,62f), new Vector2(544f,98f) },
        new[] { new Vector2(252f,-30f), new Vector2(250f,-64f), new Vector2(248f,-96f) },
        new[] { new Vector2(648f,-32f), new Vector2(650f,-64f), new Vector2(652f,-96f) }
    };
    /// <summary>
    /// The first two trenches run beside LifeBelts 0 and 1, about 5 units lower in the second
    /// coordinate (at x 600 the belt is near 104.7 and the trench at 99.5); entry 6 takes RunW as
    /// the second coordinate of its first point.
    /// </summary>
    static readonly Vector2[][] LifeTrenches = new[]
    {
        new[] { new Vector2(600f,99.5f), new Vector2(525f,101.3f), new Vector2(445f,103f) },
        new[] { new Vector2(360f,103.8f), new Vector2(280f,105.4f), new Vector2(200f,107f) },
        new[] { new Vector2(760f,-65.3f), new Vector2(668f,-64.5f) },
        new[] { new Vector2(628f,-64.2f), new Vector2(500f,-62.4f) },
        new[] { new Vector2(420f,-62.3f), new Vector2(320f,-63.4f) },
        new[] { new Vector2(232f,-64.6f), new Vector2(176f,-65.4f) },
        new[] { new Vector2(337.5f,RunW), new Vector2(336f,64f), new Vector2(334f,96f) },
        new[] { new Vector2(642.5f,-36f), new Vector2(644f,-60f) }
    };
    /// <summary>
    /// Rows of five floats. The fourth column holds only 0, 1 or 2, matching the three entries of
    /// WreckModel, WreckLen and WreckHalfW, and the fifth holds only 0 or 1; as floats they need a
    /// cast to int before use as array indices. Three rows take a named constant in place of a
    /// number.
    /// </summary>
    static readonly float[,] LifeWreckPlan = {
        { 640f, -17.2f, StripVMax, 0f, 1f }, { 596f, -16.4f, SerebWall, 1f, 1f },
        { 566f, -21f, 128f, 0f, 0f }, { 380f, 60f, 35f, 0f, 1f },
        { 505f, 140f, 250f, 1f, 1f }, { 300f, -45f, 300f, 2f, 1f },
        { 700f, -86f, 20f, 0f, 1f }, { 520f, -90f, 150f, 2f, 0f },
        { 178f, 50f, 80f, 2f, 1f }, { 735f, 40f, 310f, 0f, 1f },
        { 250f, 135f, 100f, 2f, 0f }, { 470f, 30f, 200f, 1f, 1f },
        { 90f, -50f, 60f, 0f, 1f }, { HostoVMax, -100f, 340f, 1f, 0f }
    };
    /// <summary>
    /// WreckModel, WreckLen and WreckHalfW are parallel by index: entry 0 pairs "veh_btr80" with
    /// length 7.6 and half width 1.5, so a full width of 3.0.
    /// </summary>
    static readonly string[] WreckModel =
        { "veh_btr80", "veh_tigr", "veh_m1114" };
    static readonly float[] WreckLen =
        { 7.6f, 5.7f, 4.9f };
    static readonly float[] WreckHalfW =
        { 1.5f, 1.25f, 1.2f };
    static readonly List<Vector4> stripWrecks =
        new List<Vector4>();
    /// <summary>
    /// Four offsets of length 4 in the order +x, -x, +y, -y, so opposite directions sit next to
    /// each other.
    /// </summary>
    static readonly Vector2[] SoftOffsets = {
        new Vector2(4f, 0f), new Vector2(-4f, 0f), new Vector2(0f, 4f), new Vector2(0f, -4f)
    };
    /// <summary>
    /// RoadX and RoadLift are parallel eight-entry tables, both mirror-symmetric about their
    /// middle: RoadX runs from -1 to 1, and the paired RoadLift value is highest, 0.07, at ±0.12,
    /// lowest, 0.03, at ±0.62, and 0.035 at the ±1 ends.
    /// </summary>
    static readonly float[] RoadX = { -1f, -0.62f, -0.38f, -0.12f, 0.12f, 0.38f, 0.62f, 1f };
    static readonly float[] RoadLift = { 0.035f, 0.03f, 0.055f, 0.07f, 0.07f, 0.055f, 0.03f, 0.035f };

    /// <summary>
    /// RunS and RunN are about 1067.4 units apart: 1066.2 along x and 50.7 along the second
    /// coordinate.
    /// </summary>
    static readonly Vector2 RunS = new Vector2(578.4f, -65.4f);
    static readonly Vector2 RunN = new Vector2(1644.6f, -14.7f);

    /// <summary>
    /// Eight vertices listed in order around the outline, counterclockwise when the second
    /// coordinate points up.
    /// </summary>
    static readonly Vector2[] Apron = {
        new Vector2(759.3f,42.6f), new Vector2(693.8f,113.4f),
        new Vector2(592.2f,217.8f), new Vector2(514.9f,228.9f), new Vector2(379.5f,119f),
        new Vector2(413.4f,-40.2f), new Vector2(506.9f,-113.5f), new Vector2(635.1f,-87.7f)
    };
    static readonly Vector2 HangarAt = new Vector2(548f, 150f);

    /// <summary>
    /// The corners form a rectangle: north to east is (-75, 136.8), about 156 long, east to south
    /// is (-246.2, -135), about 280.8 long, and those two edges are perpendicular to within
    /// rounding.
    /// </summary>
    static readonly Vector2[] MilTown = {   // north, east, south, west corner
        new Vector2(519.8f,284.9f), new Vector2(444.8f,421.7f),
        new Vector2(198.6f,286.7f), new Vector2(273.6f,149.9f)
    };
    /// <summary>
    /// Widths for the nine HostoRoads polylines, matched by index.
    /// </summary>
    static readonly float[] HostoRoadW =
        { 7.5f, 7.5f, 6.5f, 6f, 6f, 6f, 6f, 6f, 5f };
    /// <summary>
    /// Roads join by repeating exact points: road 0's second point starts road 2, road 0's last
    /// point starts road 3, and road 3's last point, (520,-250), starts road 8.
    /// </summary>
    static readonly Vector2[][] HostoRoads = new[]
    {
        new[] { new Vector2(441.1f,428.5f), new Vector2(277.1f,240.8f),
                new Vector2(109.4f,60f), new Vector2(-4.9f,-56f) },
        new[] { new Vector2(437.3f,420f), new Vector2(704.5f,386.1f), new Vector2(950.5f,343f),
                new Vector2(1196.4f,300f), new Vector2(1400f,269.2f), new Vector2(1722.5f,232.5f),
                new Vector2(1840f,120f), new Vector2(1850f,0f) },
        new[] { new Vector2(277.1f,240.8f), new Vector2(380f,205f), new Vector2(470f,205f) },
        new[] { new Vector2(-4.9f,-56f), new Vector2(144.7f,-134.2f),
                new Vector2(357.8f,-230.8f), new Vector2(520f,-250f) },
        new[] { new Vector2(276.6f,-115.2f), new Vector2(203.6f,-30.7f),
                new Vector2(116.3f,63.7f), new Vector2(13.9f,185.5f) },
        new[] { new Vector2(179.5f,-132.8f), new Vector2(77.2f,-11f), new Vector2(-30f,115f) },
        new[] { new Vector2(307.5f,-9.3f), new Vector2(219.5f,102.5f), new Vector2(131.5f,214.4f) },
        new[] { new Vector2(187.6f,209.5f), new Vector2(49.5f,169.4f), new Vector2(-40f,140f) },
        new[] { new Vector2(520f,-250f), new Vector2(1170.9f,-230f),
                new Vector2(1489.5f,-205f), new Vector2(1795.3f,-30f) }
    };
    /// <summary>
    /// Parallel with HostoLaneSide: the values 4 to 7 each appear twice, once with side +1 and once
    /// with -1, and the final entry pairs 0 with -1 alone. Every value is below nine, the length of
    /// HostoRoads.
    /// </summary>
    static readonly int[] HostoLaneRoad =
        { 4, 4, 5, 5, 6, 6, 7, 7, 0 };
    static readonly int[] HostoLaneSide =
        { 1, -1, 1, -1, 1, -1, 1, -1, -1 };
    /// <summary>
    /// Widths for the four HostoBelts polylines by index; the last belt is a single two-point
    /// segment.
    /// </summary>
    static readonly float[] HostoBeltW = { 6f, 6f, 5f, 5f };
    static readonly Vector2[][] HostoBelts = new[]
    {
        new[] { new Vector2(720f,360f), new Vector2(1196f,285f), new Vector2(1700f,220f) },
        new[] { new Vector2(760f,120f), new Vector2(1200f,95f), new Vector2(1640f,65f) },
        new[] { new Vector2(560f,-150f), new Vector2(1100f,-130f), new Vector2(1600f,-110f) },
        new[] { new Vector2(1720f,-150f), new Vector2(1760f,160f) }
    };
    static readonly Vector2[][] HostoTrenches = new[]
    {
        new[] { new Vector2(640f,-118f), new Vector2(780f,-112f), new Vector2(930f,-104f) },
        new[] { new Vector2(1180f,-96f), new Vector2(1320f,-90f), new Vector2(1460f,-82f) },
        new[] { new Vector2(880f,112f), new Vector2(1030f,104f), new Vector2(1180f,96f) },
        new[] { new Vector2(250f,-70f), new Vector2(300f,10f), new Vector2(330f,90f) },
        new[] { new Vector2(1640f,-130f), new Vector2(1655f,-40f), new Vector2(1660f,60f),
                new Vector2(1650f,150f) },
        new[] { new Vector2(360f,140f), new Vector2(410f,175f) },
        new[] { new Vector2(700f,240f), new Vector2(780f,200f), new Vector2(850f,160f) }
    };
    /// <summary>
    /// Three points 40 units apart along x, all at -85 in the second coordinate.
    /// </summary>
    static readonly Vector2[] HostoPads = {
        new Vector2(1812f,-85f),
        new Vector2(1772f,-85f), new Vector2(1732f,-85f)
    };
    static readonly List<KeyValuePair<GameObject, string>> airportProps =
        new List<KeyValuePair<GameObject, string>>();

    // ---- Dug-in mode ----
    static readonly bool MarniDug = true;
    static readonly List<List<Vector2>> dugLines =
        new List<List<Vector2>>();
    static readonly List<Vector2> dugEnds = new List<Vector2>();
    static readonly List<Vector2> dugShelters = new List<Vector2>();
    static readonly List<Vector2> dugShelterDir =
        new List<Vector2>();
    static bool DugCratesOn = false;
    static float ww1Floor = 0.58f;
    static readonly Dictionary<string, GameObject> privTpl = new Dictionary<string, GameObject>();
    static readonly List<float> barbLines = new List<float>();
    static readonly Dictionary<string, Texture2D> signFaces = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, GPiece> gpieces = new Dictionary<string, GPiece>();
    /// <summary>
    /// Unit vectors ordered +x, +y, -x, -y, so each entry is the previous one turned a quarter turn
    /// counterclockwise, and index (i + 2) % 4 points the opposite way from i.
    /// </summary>
    static readonly Vector2[] Cards = {
        new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-1f, 0f), new Vector2(0f, -1f)
    };
    static bool MegaOn = true;
    static bool MegaBoardsOn = false;
    static readonly Dictionary<string, Material> megaMats = new Dictionary<string, Material>();
    static readonly Dictionary<string, WETrenchField.KitPiece> sunkCache =
        new Dictionary<string, WETrenchField.KitPiece>();
    static readonly List<WETrenchField.KitInst> sunk = new List<WETrenchField.KitInst>();
    static readonly string[] MoundLong =
        { "kit_Dirt_mound_06", "kit_Dirt_mound_08", "kit_Dirt_mound_07", "kit_Dirt_mound_09" };
    static readonly string[] MoundShort =
    {   "kit_Dirt_mound_03", "kit_Dirt_mound_04", "kit_Dirt_mound_05", "kit_Dirt_mound_01", "kit_Dirt_mound_02" };
    static readonly List<KeyValuePair<string, Vector3>> Audit =
        new List<KeyValuePair<string, Vector3>>();
    static readonly List<KeyValuePair<Vector3, Vector3>> DoorViews =
        new List<KeyValuePair<Vector3, Vector3>>();
    static float Cell = 0.7f;
    static readonly List<Vector4> trenchSegs = new List<Vector4>();
    static readonly List<GameObject> debris = new List<GameObject>();
    static readonly List<Vector3> housePads = new List<Vector3>();
    static readonly List<CityBuilding> cityPlan = new List<CityBuilding>();
    static readonly List<Vector4> roads = new List<Vector4>();
    static readonly List<float> roadW = new List<float>();
    static readonly HashSet<Vector3> townPads = new HashSet<Vector3>();
    static readonly List<KeyValuePair<GameObject, Vector3>> outskirts =
        new List<KeyValuePair<GameObject, Vector3>>();
    /// <summary>
    /// UrbanStreets is evenly spaced 80 apart and symmetric about zero; UrbanCross is spaced 90
    /// apart, starting at 60.
    /// </summary>
    static readonly float[] UrbanStreets = { -120f, -40f, 40f, 120f };
    static readonly float[] UrbanCross = { 60f, 150f, 240f };
    static readonly Dictionary<GameObject, Mesh> townBoxes = new Dictionary<GameObject, Mesh>();
    /// <summary>
    /// Scatter.Emit adds to this list each renderer whose name is in ShadowNames, when PhoneScatter
    /// is set and shadows were requested for the batch.
    /// </summary>
    public static readonly List<MeshRenderer> ShadowScatter = new List<MeshRenderer>();
    /// <summary>
    /// Every name here is also in UploadNames, which adds "WE grass" and "WE barbed wire".
    /// </summary>
    static readonly HashSet<string> ShadowNames = new HashSet<string>
    {
        "WE trees", "WE trees extra", "WE debris", "WE country decor", "WE trench wall"
    };
    /// <summary>
    /// Meshes with these names get UploadMeshData(true) in Scatter.Emit, which frees their CPU-side
    /// copy, so script code can no longer read their vertices afterwards.
    /// </summary>
    static readonly HashSet<string> UploadNames = new HashSet<string>
    {
        "WE trees", "WE trees extra", "WE grass", "WE debris", "WE country decor",
        "WE trench wall", "WE barbed wire"
    };
    static int phoneScatter = -1;
    /// <summary>
    /// All five hamlet arrays here have exactly two slots, so only indices 0 and 1 are valid in
    /// them.
    /// </summary>
    internal static readonly bool[] HamletKnown = new bool[2];
    internal static readonly Vector3[] HamletCrate = new Vector3[2];
    static readonly Vector3[] HamletFacing = new Vector3[2];
    static readonly Vector3[] hamletU = new Vector3[2];
    static readonly Vector3[] hamletCentre = new Vector3[2];
    static readonly HashSet<long> propCells = new HashSet<long>();
    static readonly HashSet<long> treeCells = new HashSet<long>();
    static readonly Dictionary<long, GameObject> chunks = new Dictionary<long, GameObject>();
    static bool KitPlain = true;
    static readonly List<WETrenchField.KitInst> kitInst = new List<WETrenchField.KitInst>();
    static readonly List<Vector4> kitSegs = new List<Vector4>();
    static readonly List<Matrix4x4> kitFloors = new List<Matrix4x4>();
    /// <summary>
    /// Both ranges start empty, with each low above its high, and stay that way until code lowers
    /// the lows and raises the highs.
    /// </summary>
    static int rimI0 = int.MaxValue, rimI1 = -1, rimJ0 = int.MaxValue, rimJ1 = -1;
    static readonly Dictionary<string, KitPiece> roofCache =
        new Dictionary<string, KitPiece>();

    // ---- Dugout boards ----
    static readonly bool DugBoardsOn = false;
    static readonly List<KeyValuePair<string, Vector3[]>> RevetSpots =
        new List<KeyValuePair<string, Vector3[]>>();

    static readonly List<KeyValuePair<Transform, Vector3>> villageHouses =
        new List<KeyValuePair<Transform, Vector3>>();
    static readonly List<Vector4> villageBoxes =
        new List<Vector4>();

    static readonly List<Vector3[]> yardQuads = new List<Vector3[]>();

    private class GPiece
    {
        public KitPiece P;
        public Vector3 Center;
        public float ZMin, ZMax, XC;
        public readonly List<Vector3> Dir = new List<Vector3>();
        public readonly List<Vector3> Pt = new List<Vector3>();
    }

    private class GNode
    {
        public Vector2 P;
        public float Y;
        public bool Shelter;
        public bool NoRamp;
        public readonly List<Vector2> Dirs = new List<Vector2>();
        public readonly Dictionary<int, float> Arm = new Dictionary<int, float>();
    }

    private class MegaA
    {
        public string Name;
        public string Cat;
        public string Tex;
        public Vector3 Size;
        public float Ground;
        public GameObject Tpl;
        public bool Tried;
        public float FaceZ = 1f;
    }

    /// <summary>
    /// Batches prefab meshes into combined meshes by material and zone. Add files each submesh
    /// under a key of material instance id and zone, then under a bucket of that key chosen by the
    /// key's running vertex count divided by 60000; Emit builds one GameObject per bucket. Example:
    /// a 50000-vertex submesh lands in bucket 0, a 20000 one after it also lands in bucket 0
    /// (running count 50000), and the next goes to bucket 1 (running count 70000), so a bucket can
    /// pass 60000 by up to one submesh.
    /// </summary>
    private class Scatter
    {
        /// <summary>
        /// Total vertices added across every material, zone and bucket.
        /// </summary>
        public int Verts;

        public void Add(GameObject prefab, Matrix4x4 m, int zone)
        {
            // Prefabs without a MeshFilter, mesh or MeshRenderer are skipped with nothing added;
            // Unity objects test false both when null and when destroyed.
            MeshFilter filter = prefab.GetComponent<MeshFilter>();
            MeshRenderer renderer = prefab.GetComponent<MeshRenderer>();
            if (!filter || !filter.sharedMesh || !renderer)
            {
                return;
            }
            Mesh mesh = filter.sharedMesh;
            Material[] materials = renderer.sharedMaterials;
            // Stops at the shorter of submesh count and material count, so extra submeshes with no
            // material slot are dropped, and null material slots are skipped.
            for (int s = 0; s < mesh.subMeshCount && s < materials.Length; s++)
            {
                if (materials[s])
                {
                    int count = mesh.GetSubMesh(s).vertexCount;
                    // Including the zone keeps one material used in different zones in separate
                    // batches.
                    string key = materials[s].GetInstanceID() + "_" + zone;
                    int used;
                    // For a new key TryGetValue leaves used at 0, so the first submesh goes to
                    // bucket 0.
                    verts.TryGetValue(key, out used);
                    string partKey = key + "_" + (used / 60000);
                    verts[key] = used + count;
                    List<CombineInstance> list;
                    if (!parts.TryGetValue(partKey, out list))
                    {
                        parts[partKey] = list = new List<CombineInstance>();
                        // Each bucket key contains the material's instance id, so the material
                        // stored on creation matches every later entry in that bucket.
                        mats[partKey] = materials[s];
                    }
                    list.Add(new CombineInstance { mesh = mesh, subMeshIndex = s, transform = m });
                    Verts += count;
                }
            }
        }

        /// <summary>
        /// Creates one child GameObject per bucket under parent, all with the same name. The
        /// buckets are not cleared, so calling Emit again builds a second copy of every batch.
        /// </summary>
        public void Emit(Transform parent, string name, bool shadows, int layer)
        {
            foreach (KeyValuePair<string, List<CombineInstance>> part in parts)
            {
                // UInt32 indices are needed because Add can overfill a bucket past the
                // 65535-vertex limit of 16-bit indices.
                Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                // Merging submeshes and applying each stored matrix bakes every instance into one
                // single-submesh mesh; the new object sits at parent's origin with an identity
                // local transform, so the matrices given to Add act in parent's local space.
                mesh.CombineMeshes(part.Value.ToArray(), true, true);
                mesh.RecalculateBounds();
                GameObject go = new GameObject(name) { layer = layer };
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = mats[part.Key];
                renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                go.isStatic = true;
                // The shadow list and upload steps run only when PhoneScatter is set; the WEPotato
                // step below does not depend on it.
                if (PhoneScatter)
                {
                    if (shadows && ShadowNames.Contains(name))
                    {
                        ShadowScatter.Add(renderer);
                        // The renderer is added to ShadowScatter before its casting is turned Off,
                        // so the list also holds renderers that currently cast no shadow.
                        if (WEPerfLite.Reduce)
                        {
                            renderer.shadowCastingMode = ShadowCastingMode.Off;
                        }
                    }
                    if (UploadNames.Contains(name))
                    {
                        mesh.UploadMeshData(true);
                    }
                }
                if (SplitTrees && WEPotato.NearNames.Contains(name))
                {
                    WEPotato.Near.Add(renderer);
                }
            }
        }

        private readonly Dictionary<string, List<CombineInstance>> parts =
            new Dictionary<string, List<CombineInstance>>();
        private readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        /// <summary>
        /// Running vertex count per material-and-zone key, without the bucket suffix, used only to
        /// choose the bucket.
        /// </summary>
        private readonly Dictionary<string, int> verts = new Dictionary<string, int>();
    }

    private partial class Props
    {
        /// <summary>
        /// Built-in meshes are loaded once and shared by every Props instance; the !cube test also
        /// reloads after the mesh is destroyed.
        /// </summary>
        private static Mesh cube;
        private static Mesh cyl;
        public int Count;

        private static Mesh Cube()
        {
            if (!cube)
            {
                cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            }
            return cube;
        }

        private static Mesh Cyl()
        {
            if (!cyl)
            {
                cyl = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            }
            return cyl;
        }

        /// <summary>
        /// Groups the instance under the k passed in, counts it, and hands the matrix's translation
        /// column, the instance's position, to Occupy.
        /// </summary>
        private void Add(K k, Mesh m, Matrix4x4 mx)
        {
            List<CombineInstance> list;
            if (!parts.TryGetValue(k, out list))
            {
                parts[k] = list = new List<CombineInstance>();
            }
            list.Add(new CombineInstance { mesh = m, transform = mx });
            Count++;
            Vector3 at = mx.GetColumn(3);
            Occupy(at);
        }

        /// <summary>
        /// Unity's built-in cube is one unit wide and centred on its origin, so size gives the
        /// box's full dimensions around at.
        /// </summary>
        public void Box(K k, Vector3 at, Quaternion rot, Vector3 size)
        {
            Add(k, Cube(), Matrix4x4.TRS(at, rot, size));
        }

        /// <summary>
        /// Example: radius 0.15 and length 4 give a scale of (0.3, 2, 0.3), a log 0.3 across and 4
        /// long along its rotated local y.
        /// </summary>
        public void Log(Vector3 at, Quaternion rot, float radius, float length)
        {
            // The built-in cylinder is 1 wide and 2 tall along its y.
            Add(K.Log, Cyl(), Matrix4x4.TRS(at, rot, new Vector3(radius * 2f, length * 0.5f, radius * 2f)));
        }

        public void Net(Vector3 at, Quaternion rot, Vector3 size)
        {
            Add(K.Net, Cube(), Matrix4x4.TRS(at, rot, size));
        }

        // Tall, thin pieces are stretched down into the ground; logs and
        // flat pieces drop onto the higher ground at their two ends.
        private static Matrix4x4 Settle(CombineInstance ci, K k)
        {
            // With no mesh there are no bounds to measure, so the transform comes back unchanged.
            if (!ci.mesh)
            {
                return ci.transform;
            }
            Matrix4x4 m = ci.transform;
            Bounds b = ci.mesh.bounds;
            Vector3 centre = m.MultiplyPoint3x4(b.center);
            // World-space half extents of the rotated, scaled bounds: each axis sums the absolute
            // matrix row against the local extents. Example: a unit cube (extents 0.5) scaled
            // (0.2, 3, 0.2) and not rotated gives (0.1, 1.5, 0.1).
            Vector3 ext = new Vector3(
                Mathf.Abs(m.m00) * b.extents.x + Mathf.Abs(m.m01) * b.extents.y + Mathf.Abs(m.m02) * b.extents.z,
                Mathf.Abs(m.m10) * b.extents.x + Mathf.Abs(m.m11) * b.extents.y + Mathf.Abs(m.m12) * b.extents.z,
                Mathf.Abs(m.m20) * b.extents.x + Mathf.Abs(m.m21) * b.extents.y + Mathf.Abs(m.m22) * b.extents.z);
            float bottom = centre.y - ext.y;
            float top = centre.y + ext.y;
            float ground = HeightAt(centre);
            // A piece counts as tall when its half height is over 2.5 times its wider horizontal
            // half extent and over 0.3; the example above passes, since 1.5 > 0.25.
            if (ext.y > 2.5f * Mathf.Max(ext.x, ext.z) && ext.y > 0.3f)
            {
                // Left alone when its bottom is no more than 0.03 above the ground or is below it,
                // or when it sits more than 3 above the ground.
                if (bottom <= ground + 0.03f || bottom - ground > 3f)
                {
                    return m;
                }
                // The local y column is scaled so the height spans from top down to 0.15 below
                // ground, and the position moves down by half the added length. Example for an
                // upright piece with bounds centred on its pivot: ground 0, bottom 1 and top 3.5
                // give foot -0.15, stretch 3.65 / 2.5 = 1.46 and a shift of 0.575, so the top
                // stays at 3.5 and the bottom lands at -0.15.
                float foot = ground - 0.15f;
                float stretch = (top - foot) / (top - bottom);
                m.SetColumn(1, m.GetColumn(1) * stretch);
                Vector3 pos = m.GetColumn(3);
                pos.y -= (bottom - foot) * 0.5f;
                m.SetColumn(3, new Vector4(pos.x, pos.y, pos.z, 1f));
                return m;
            }
            // Logs, the default value of K and Dirt pieces are lowered instead of stretched; other
            // kinds keep their matrix.
            if (k == K.Log || k == default(K) || k == K.Dirt)
            {
                // The sampling axis is world x or z, whichever horizontal extent is larger, not
                // the piece's own direction, and the samples reach 0.3 past each end.
                Vector3 axis = ext.x >= ext.z ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 0f, 1f);
                float reach = Mathf.Max(ext.x, ext.z) + 0.3f;
                // The higher of the two end samples is used, so a piece lying across a dip rests
                // at the height of its higher end.
                float high = Mathf.Max(HeightAt(centre + axis * reach), HeightAt(centre - axis * reach));
                float drop = y0 - high;
                // The piece is lowered by drop only when drop is between 0.04 and 0.8; smaller,
                // larger and negative differences leave it where it is.
                if (drop > 0.04f && drop < 0.8f)
                {
                    Vector3 pos = m.GetColumn(3);
                    pos.y -= drop;
                    m.SetColumn(3, new Vector4(pos.x, pos.y, pos.z, 1f));
                }
            }
            return m;
        }
    }
}
