using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The field's measures, grid and state: the constants the tables and the digging share, the
/// height grid with its masks, the field frame, the map flags and the caches of the build.
/// </summary>
public static partial class WETrenchField
{
    // ---- Measures (const: the static readonly tables of part 16 read them) ----
    /// <summary>Depth of a dug trench below the ground, and the distance from the dug floor at
    /// which the thrown-up earth is highest.</summary>
    const float Deep = 1.8f;
    /// <summary>Half the width of a trench floor.</summary>
    const float HalfBottom = 0.9f;
    /// <summary>Horizontal run of a trench wall, from the floor's edge to the ground.</summary>
    const float Wall = 0.45f;
    /// <summary>Height of the top of the trench kit pieces above their floor.</summary>
    const float KitTop = 1.6f;
    /// <summary>Nobody digs within this distance of a map trench.</summary>
    const float NoDigMargin = 4.5f;
    /// <summary>How far the base hamlets lie behind their base.</summary>
    const float HamletBack = 26f;
    /// <summary>Width of the Hostomel runway (17 m each side of its axis).</summary>
    const float RunW = 34f;
    /// <summary>Side of a square helicopter pad.</summary>
    const float PadSize = 22f;
    /// <summary>Serebryanka's side walls, ±v.</summary>
    const float SerebWall = 195f;
    /// <summary>The city railway's v.</summary>
    const float RailV = 320f;
    /// <summary>Andriivka's v range.</summary>
    const float StripVMin = -140f, StripVMax = 180f;
    /// <summary>Hostomel's v range.</summary>
    const float HostoVMin = -300f, HostoVMax = 460f;
    /// <summary>The battle scene every map is built in.</summary>
    const string MapScene = DordaLin.WEScenes.BattleScene;
    /// <summary>The city block map: a scene of its own, or the urban quarter built in the battle
    /// scene.</summary>
    const string CityScene = DordaLin.WEScenes.EasternScene;
    /// <summary>Resources folder of the Megascans pack and its manifest.</summary>
    const string MegaDir = "DordaLin/Private/Megascans/";
    /// <summary>Ground chunks are this many cells a side; a dig rebuilds only its chunks.</summary>
    const int ChunkCells = 48;

    // ---- The height grid, nodes 0..nu by 0..nv, Cell apart ----
    static float[,] H;
    /// <summary>The ground as built, before anyone digs: the floor a dig may reach is measured
    /// from it.</summary>
    static float[,] H0;
    /// <summary>The relief before trenches and craters (winter only): fresh earth shows where the
    /// ground is now lower.</summary>
    static float[,] HRel;
    /// <summary>The ground before the kit and the dug trenches lowered it.</summary>
    static float[,] kitH;
    static float[,] kitTopY;
    static float[,] kitDist;
    static bool[,] kitMask;
    static bool[,] kitDeep;
    /// <summary>Nodes inside a dug trench: the kit rim never raises them.</summary>
    static bool[,] dugKeep;
    /// <summary>Nodes on a dug trench floor.</summary>
    static bool[,] dugMask;

    // ---- The field frame: u along U from the UA base, v along V ----
    static Vector3 U, V, origin;
    static float y0, D;
    static float uMin, uMax, vMin, vMax;
    static float villageEdge;
    static int nu, nv;
    static int townSide;
    /// <summary>The long axis of the scanned wall templates: 0 for x, 2 for z.</summary>
    static int ww1Long;

    // ---- Which map is built ----
    static bool city, urban, hosto, strip, sereb, marni;
    static bool visualInBatch;
    static bool yTried;
    /// <summary>The ground material carries its rut detail layer (uv2).</summary>
    static bool groundD;
    /// <summary>The two bases in field coordinates.</summary>
    static Vector2 baseUV0, baseUV1;
    /// <summary>Hidden root of the templates made during a build.</summary>
    static Transform holder;
    static List<KeyValuePair<Vector2, Vector2>> taxi;

    // ---- Caches ----
    static Dictionary<string, KitPiece> kit;
    static Dictionary<string, MegaA> megaAll;
    static Dictionary<string, List<MegaA>> megaCat;
    static Material kitMat, groundMix;
    static Material signFaceMat, signPostMat, snagMat;
    static Material impostorGray, impostorBrick;
    static Material yFenceMat, yWellMat;
    static Font signFaceFont;
    static GameObject corrTpl, stakeTpl;
    static Mesh weCube;
    static YardPiece yModule, yGatePost, yGate, yPost, yWell;
    /// <summary>The two scanned wall templates with their top, face side and face offset.</summary>
    static GameObject[] ww1Tpl;
    static float[] ww1Top, ww1Side, ww1Face;

    // ---- Counters for the logs ----
    static int nets, mounds, overlaps;
    static int dugMounds, revPanels, revSheets, revBoards;
    static int megaWire, megaWalls, megaBoards, megaProps, megaLadders, megaBags;
    static int yPlaced, yRefused;
}
