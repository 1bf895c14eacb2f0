using System.Collections.Generic;
using UnityEngine;
using DordaLin;

// The skin's shared tables and caches: outfits, camouflage palettes, built materials and meshes,
// the modular and AAA kits' pieces, and the idle reference pose.
public partial class WESkin : MonoBehaviour
{
    // The outfit each soldier was given (Remember): [team, squad, jacket, helmet, vest].
    static readonly Dictionary<WEBrain, int[]> outfits = new Dictionary<WEBrain, int[]>();
    // Whole-texture noise fields, by pattern * 1000 + seed (Field).
    static readonly Dictionary<int, byte[]> fields = new Dictionary<int, byte[]>();
    // Body materials by outfit key, squad key or mix key; null is kept for a squad without one.
    static readonly Dictionary<string, Material> bodyMats = new Dictionary<string, Material>();
    // Squad texture pixels, null kept for a squad without a texture.
    static readonly Dictionary<string, Color32[]> squadPx = new Dictionary<string, Color32[]>();

    // Camouflage palettes, lightest first, and the noise levels that part their bands
    // (one threshold fewer than colours).
    static readonly Color[] MM14 = { Hex(0xA8A17F), Hex(0x6B7049), Hex(0x424D2F), Hex(0x4E3F2C) };
    static readonly Color[] EMR = { Hex(0x8C9271), Hex(0x5C6B3C), Hex(0x3C4A2B), Hex(0x2A2822) };
    static readonly Color[] MULTI = { Hex(0xC1AF8A), Hex(0x9D8C69), Hex(0x6F7251), Hex(0x6A5239), Hex(0x3F3427) };
    static readonly float[] PixTh = { 0.40f, 0.52f, 0.62f };
    static readonly float[] BlobTh = { 0.36f, 0.47f, 0.57f, 0.67f };

    // First-person body meshes (neck and head cut off), by source mesh; null after a failure.
    static readonly Dictionary<Mesh, Mesh> fpBodies = new Dictionary<Mesh, Mesh>();
    // Tape materials by 24-bit colour.
    static readonly Dictionary<int, Material> tapeMats = new Dictionary<int, Material>();
    // The live skin of each body (Of, All).
    static readonly Dictionary<WESkeleton, WESkin> byBody = new Dictionary<WESkeleton, WESkin>();
    // AAA kit materials by texture, tint and tape; snow re-bakes by texture.
    static readonly Dictionary<string, Material> aaaMats = new Dictionary<string, Material>();
    static readonly Dictionary<string, Texture2D> snowTex = new Dictionary<string, Texture2D>();
    // Skin colours of the AAA kit, picked from the soldier's seed (0..3).
    static readonly Color[] SkinTones = { Color.white, new Color(0.93f, 0.86f, 0.80f), new Color(0.82f, 0.70f, 0.60f), new Color(0.66f, 0.52f, 0.42f) };
    // Skin colours of the modular kit, tones 1..3 (tone 0 keeps the texture as is).
    static readonly Color[] Tones = { Color.white, new Color(0.95f, 0.88f, 0.82f), new Color(0.84f, 0.72f, 0.62f), new Color(0.68f, 0.54f, 0.44f) };
    // The Russian patches and camouflage of the outfit being dressed (ApplyAAA, MatFor, RuCamFor).
    static string curRuArm = "", curRuVest = "", curRuCam = "emr";
    // Ukrainian camouflage keys: textures "shirt_", "pants_", "vest_", "pouch_", "head_" + key.
    // Vest, helmet and balaclava take the first three; snow is for the jacket and trousers only.
    static readonly string[] UaCamoKeys = { "mm14", "multicam", "khaki", "snow" };
    // Ukrainian vest styles 1.. (the player's vest style setting) and each squad's own.
    static readonly string[] UaVest = { "VestPresetA", "VestPresetB", "VestPresetC", "VestPresetD" };
    static readonly string[] UaSquadVest = { "VestPresetA", "VestPresetC", "VestPresetB" };
    // Each Ukrainian squad's helmet, one of WELook.UaHelmMods.
    static readonly string[] UaSquadHelm = { "HelmetPresetA", "HelmetPresetB", "HelmetA" };

    // The idle reference pose: the skin's bones (IdleDst) and the same bones of the humanoid clip
    // (IdleSrc). [0] is the hips, [2] and [6] the feet, [4] gives the facing with [0].
    static readonly string[] IdleDst = { "Hips", "LeftUpLeg", "LeftFoot", "LeftLeg", "RightUpLeg", "RightLeg", "RightFoot",
        "Spine", "Spine1", "Spine2", "Neck", "Head",
        "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand" };
    static readonly HumanBodyBones[] IdleSrc = { HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftFoot,
        HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
        HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand };
    // The sampled clip positions, one per IdleSrc bone.
    static readonly Vector3[] idlePos = new Vector3[IdleSrc.Length];
    // Segments aimed in order, parents first: {bone, child it aims at, layer 0 legs / 1 torso / 2 arms}.
    static readonly int[,] IdleSeg = {
        { 1, 3, 0 }, { 3, 2, 0 }, { 4, 5, 0 }, { 5, 6, 0 },
        { 7, 8, 1 }, { 8, 9, 1 }, { 9, 10, 1 }, { 10, 11, 1 },
        { 12, 13, 2 }, { 13, 14, 2 }, { 15, 16, 2 }, { 16, 17, 2 } };
    // The preview avatars' bones and hips, by root (PreviewIdle), and their saved rotations.
    static readonly Dictionary<Transform, Transform[]> previewIdle = new Dictionary<Transform, Transform[]>();
    static readonly Dictionary<Transform, Transform> previewHips = new Dictionary<Transform, Transform>();
    static readonly Quaternion[] previewSave = new Quaternion[IdleDst.Length];
    // The chain StandStraight brings upright, hips to head.
    static readonly string[] Torso = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" };

    // The modular kit's vest colour and vest piece, by team and squad.
    static readonly Color[][] VestTint = {
        new[] { Hex(0x4C5236), Hex(0x8C7A58), Hex(0x5B6240) },
        new[] { Hex(0x535C3E), Hex(0x4A5236) } };
    static readonly string[][] VestModel = {
        new[] { "SK_Military_Vest1", "SK_Military_Vest1", "SK_Military_Vest1" },
        new[] { "SK_Military_Vest1", "SK_Military_Vest1" } };
    // Modular kit textures (readable copies under "#r") and materials, null kept for a miss.
    static readonly Dictionary<string, Texture2D> modTex = new Dictionary<string, Texture2D>();
    static readonly Dictionary<string, Material> modMats = new Dictionary<string, Material>();
    // Helmet tape styles: the AAA kit's (0 band, 1 cross, 2 H, 3 none) and the older helmets' ribbons.
    static readonly string[] HelmStylesAAA = { "Band", "Cross", "H", "None" };
    static readonly string[] HelmStylesOld = { "Ring", "Cross", "H" };
    // The preview soldiers' tape bands, by preview object (PreviewTapeBuild).
    static readonly Dictionary<GameObject, MeshRenderer[]> previewTapes = new Dictionary<GameObject, MeshRenderer[]>();
    // Whether a modular texture of that name is in the build.
    static readonly Dictionary<string, bool> hasOwn = new Dictionary<string, bool>();
    // The frame whose camera move Throttle last measured (shared by every soldier).
    static int camJumpFrame = -1;
}
