using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using DordaLin;


public partial class WESkin : MonoBehaviour {

void LateUpdate() {
  if (!ready) return;
  if (!brain || !body || !body.Pelvis) {
    // lost our body : put the player's own meshes back BEFORE dying, or they stay invisible for whoever takes that brain over
    foreach (var r in old) if (r) r.forceRenderingOff = false;
    WEDismember.Forget(this); Destroy(gameObject);    // drop the captured hidden set too (recycled brain)
    return;
  }
  Refresh();   // outfit, tape, wounds, blood and body heat, before Show applies this frame's view
  var bt = WEBattle.Instance;
  bool firstP = bt && bt.Mode == WEBattle.ViewMode.Possessed && bt.Possessed == brain;
  if (firstP && (ForceFull || EmoteView)) firstP = false;      // the cutscene shows the full body (emotes) : the ArmIK/RefPose posing is off there

  // vis is 0 for hidden, 1 for a third-person body and 2 for the possessed first-person view.
  int vis = !Enabled || !body.Pelvis.gameObject.activeInHierarchy ? 0 : firstP ? 2 : 1;
  Show(vis);
  if (PreDrive != null) { try { PreDrive(this); } catch (System.Exception e) { Debug.LogWarning("[WE] pose : " + e.Message); } }        // e.g. GRS aim alignment : rotates bones the drive would otherwise reset
  // undo last frame's hidden arms before posing
  var rta = Bone("RightArm");  if (rta) rta.localScale = Vector3.one;
  var lta = Bone("LeftArm");   if (lta) lta.localScale = Vector3.one;
  // Only third-person views are throttled; first person always poses. A skipped frame also skips
  // dismemberment and Posed.
  if (vis == 1 && !Throttle()) return;
  if (vis > 0) Drive();
  // members : hide-and-unparent on lethal hits (after Drive : skeleton pose AND clip alpha have been applied this frame)
  try { WEDismember.Apply(this, body); } catch {}
  if (aaa && vis == 1) AAADiag();                                  // F7 twin : the visible reference + pose dump (no editor connected)
  var rt = Bone("RightArm");
  // The right arm is hidden when aiming down sights or in item mode 2; the left arm only in item
  // mode 2. A 0.001 scale is used rather than zero so the bone matrices stay invertible.
  if (rt) { bool dof = vis == 2 && bt && bt.AimingDownSights; bool iron = vis == 2 && WEWeaponPose.LocalMode == 2 && (!bt || !bt.AimingDownSights); rt.localScale = dof || iron ? Vector3.one * 0.001f : Vector3.one; var la = Bone("LeftArm"); if (la) la.localScale = iron ? Vector3.one * 0.001f : Vector3.one; }
  // kinEmote : same hide as iron sights (and right arm down while using an item, scene module), KEEP the animated native left arm
  if (vis == 2 && WEKinView.Active && WEKinView.Brain == brain) { bool itemUse = WEWeaponPose.LocalMode == 2 && (!bt || !bt.AimingDownSights); var krt = Bone("RightArm"); if (krt) krt.localScale = itemUse ? Vector3.one * 0.001f : Vector3.one; var klt = Bone("LeftArm"); if (klt) klt.localScale = Vector3.one; WEKinView.PoseSkin(this); }
  // reglage de la main gauche (test AAA) : chaine de coordonnees de la main gauche en TPS, coup d oeil au texte pour caler un axe.
  if (vis == 2 && WECapture.On && Time.unscaledTime >= nextHandLog) {
    // Unscaled time keeps the 2 s log interval running while the game is paused or slowed.
    nextHandLog = Time.unscaledTime + 2f;
    var lh = Bone("LeftHand");
    var lh2 = Bone("LeftHandMiddle1");  var lh5 = Bone("LeftHandIndex1");  var lh4 = Bone("LeftHandPinky1");  var lh7 = Bone("LeftHandIndex3");
    if (lh && lh2 && lh5 && lh4) {
      Vector3 f = (lh2.position - lh.position).normalized;
      // The palm normal is the finger direction crossed with the index-to-pinky vector.
      Vector3 p = Vector3.Cross(f, lh4.position - lh5.position).normalized;
      Debug.Log($"[WE] main gauche (os) : doigts={f:F2} paume={p:F2}" + (lh7 ? $" bout index={(lh7.position - lh.position):F2}" : ""));
    }
  }
  if (vis == 1 && Posed != null) try { Posed(this); } catch (System.Exception e) { Debug.LogWarning("[WE] pose : " + e.Message); }
}
// Turns the hand so its fingers and palm line up with the weapon transform, keeping the wrist where it was.
void AlignHand(ArmIK k, Transform rt, bool right) {
  string side = right ? "Right" : "Left";
  var hand = k.Hand;
  var mid1 = Bone(side + "HandMiddle1"); var ind1 = Bone(side + "HandIndex1"); var pky = Bone(side + "HandPinky1");
  if (!hand || !mid1 || !ind1 || !pky) return;
  Vector3 fTarget, pTarget;
  if (right) {
    fTarget = (rt.forward * 0.35f - rt.up * 0.94f).normalized;
    pTarget = -rt.right;
  } else {
    fTarget = (rt.right * 0.9f + rt.up * 0.25f + rt.forward * 0.35f).normalized;
    pTarget = (rt.up * 0.92f + rt.right * 0.38f).normalized;
  }
  Vector3 keep = hand.position;
  Vector3 fd = mid1.position - hand.position;
  // A zero finger vector has no direction to align, so nothing is changed.
  if (fd.sqrMagnitude < 1e-8f) return;
  hand.rotation = Quaternion.FromToRotation(fd.normalized, fTarget) * hand.rotation;
  // The finger axis is read again after the first turn. The twist below rotates only about that
  // axis, so the finger alignment holds.
  fd = (mid1.position - hand.position).normalized;
  Vector3 FW = pky.position - ind1.position;
  // The cross order flips between sides so both hands yield a palm normal on the same side of the
  // mirrored skeleton.
  Vector3 pkyC = Vector3.ProjectOnPlane(right ? Vector3.Cross(FW, fd) : Vector3.Cross(fd, FW), fd);
  Vector3 pTgt = Vector3.ProjectOnPlane(pTarget, fd);
  if (pkyC.sqrMagnitude > 1e-8f && pTgt.sqrMagnitude > 1e-8f)
    hand.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(pkyC, pTgt, fd), fd) * hand.rotation;
  hand.position = keep;
}
// Skinning load : full rate for the soldiers up close and on screen, slower for those further away or off screen.
bool Throttle() {
  // Instance IDs can be negative, so the sign bit is masked off before the modulo to keep the slot
  // in 0..7. The slot staggers soldiers so the skipped frames don't all land on the same frame.
  if (slot < 0) slot = (GetInstanceID() & 0x7fffffff) % 8;
  var cam = Camera.main; if (!cam) return true;
  bool onScreen = false; foreach (var r in smrs) if (r && r.isVisible) { onScreen = true; break; }
  // camera cut : every soldier poses this frame
  int fc = Time.frameCount;
  // Only the first call in a frame measures the camera move. 4f is a squared distance, so a jump
  // of more than 2 units counts as a cut.
  if (camJumpFrame != fc) { camJumpFrame = fc; var p = cam.transform.position; camJumped = (p - lastCamPos).sqrMagnitude > 4f; lastCamPos = p; }
  if (camJumped) return true;
  // Off screen, a soldier skins one frame in 8, offset by its slot.
  if (!onScreen) return (fc + slot) % 8 == 0;
  float dd = (cam.transform.position - body.Pelvis.transform.position).sqrMagnitude;
  // Beyond 140 units (compared squared), a soldier skins one frame in 4. From 60 to 140 it skins
  // every other frame, and within 60 every frame.
  if (dd > 140f * 140f) return (fc + slot) % 4 == 0;
  return !(dd > 60f * 60f && ((fc + slot) % 2 != 0));
}
void OnDestroy() {
  // Unregister only if the map still points at this skin, so a newer skin on the same body stays
  // registered.
  if (body && byBody.ContainsKey(body) && byBody[body] == this) byBody.Remove(body);
  if (pool) Destroy(pool.gameObject);
  foreach (var r in old) if (r) r.forceRenderingOff = false;
  WEDismember.Forget(this);
}
public static bool AAA { get { return aaa; } }
public static ResourceRequest LoadAsyncAAA() { if (PlayerPrefs.GetInt("we.skin3", 1) != 1) return null; return Resources.LoadAsync<GameObject>("DordaLin/Soldier3/SK_AAA_Soldier"); }
public static string[] PreloadTextures() { return new[] { "shirt_mm14", "pants_mm14", "vest_mm14", "pouch_mm14", "head_mm14", "gloves_tan", "face", "body", "arms",
  "ru_jacket_emr", "ru_jacket_emr_army", "ru_pants_emr", "ru_vest_emr", "ru_vest_emr_army", "ru_pouch_emr", "ru_head_green", "ru_head_a", "patch_ua_base", "patch_ru_army" }; }
static bool LoadAAA() {
  // The pack is on unless the setting is stored as something other than 1.
  if (PlayerPrefs.GetInt("we.skin3", 1) != 1) return false;
  var asset = Resources.Load<GameObject>("DordaLin/Soldier3/SK_AAA_Soldier");
  if (!asset) return false;
  prefab = asset;
  baseMat = Resources.Load<Material>("DordaLin/Soldier/SoldierMat");
  modular = true;                                                            // new soldier : layered skins + optic Z toggle
  aaa = true; Debug.Log("[WESkin] nouveau soldat (pack AAA) chargé");
  return true;
}
// === nouveau soldat ===
// Static MeshRenderer + matching SkinnedMeshRenderer = duplicate draw.
static void HideStatic(Transform root) {
  foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true)) {
    // Only "__" pieces with no skinned renderer on the same object are hidden.
    if (mr.name.Contains("__") && !mr.GetComponent<SkinnedMeshRenderer>()) mr.enabled = false;
  }
}
/// <summary>
/// For example, "Shirt_01__uv2" gives "Shirt_01" here and "uv2" from MatOf. A name without "__" is
/// its own module with an empty material name.
/// </summary>
static string ModuleOf(string n) { int i = n.IndexOf("__", System.StringComparison.Ordinal); return i >= 0 ? n.Substring(0, i) : n; }
static string MatOf(string n) { int i = n.IndexOf("__", System.StringComparison.Ordinal); return i >= 0 ? n.Substring(i + 2) : ""; }
// One shared material per (texture, tint, tape) : every soldier split shares these.
static Material AAAMat(string tex, float gloss, Color tint, string tape = null) {
  // RU camo : moss swaps the texture, snow re-bakes it.
  if (tex.StartsWith("ru_") && tex.Contains("_emr")) { var camo = RuCamFor(tex); if (camo == "moss") tex = tex.Replace("_emr", "_moss"); else if (camo == "snow") tex += "~snow"; }
  if (tex == "shirt_snow") tex = "shirt_mm14~snow"; else if (tex == "pants_snow") tex = "pants_mm14~snow";  // UA snow : the mm14 shirt/pants re-baked as snow
  // The key holds only the RGB of the tint, so tints that differ only in alpha share one material.
  // A null tape joins as empty text.
  string key = tex + "#" + ColorUtility.ToHtmlStringRGB(tint) + "#" + tape;
  // A cached material that has been destroyed fails the check and is built again.
  if (aaaMats.TryGetValue(key, out var m) && m) return m;
  // The taped shader is looked up only once. If it is missing, every taped request falls back to
  // the plain material.
  if (tape != null && !tapedTried) { tapedTried = true; tapedSh = Shader.Find("DordaLin/Taped"); if (!tapedSh || !tapedSh.isSupported) { tapedSh = null; Debug.LogWarning("[WESkin] shader du scotch absent"); } }   // DordaLin/Taped : la toile seule s'il est absent
  var tapeTex = tape != null && tapedSh ? Resources.Load<Texture2D>("DordaLin/Soldier3/tape/" + tape) : null;
  if (tapeTex) { m = new Material(tapedSh) { name = "WE3 " + tex + " +" + tape }; m.SetTexture("_TapeMask", tapeTex); }
  else m = NewMat("WE3 " + tex);
  m.SetTexture("_BumpMap", null); m.DisableKeyword("_NORMALMAP");
  // A "~snow" suffix (5 chars) is stripped and the snow copy is baked from the base texture.
  var t = tex != null ? (tex.EndsWith("~snow") ? SnowTex(tex.Substring(0, tex.Length - 5)) : Resources.Load<Texture2D>("DordaLin/Soldier3/tex/" + tex)) : null;
  // Texture absent : teinte grise plutot que la blanche par defaut
  if (t) m.mainTexture = t; else { m.mainTexture = null; if (tex != null) Debug.LogWarning("[WESkin] texture du nouveau soldat absente : " + tex); }
  // With no texture, the tint is darkened to a grey-green so the fallback isn't plain white.
  m.color = t ? tint : tint * new Color(0.42f, 0.44f, 0.34f);
  m.SetFloat("_Glossiness", gloss);
  aaaMats[key] = m;
  return m;
}
static Material Glass() {
  if (aaaMats.TryGetValue("#glass", out var m) && m) return m;
  m = NewMat("WE3 glass"); m.mainTexture = null; m.color = new Color(0.06f, 0.07f, 0.08f); m.SetFloat("_Glossiness", 0.9f); return aaaMats["#glass"] = m;
}
// Snow variant : the camo texture re-baked as snow, shaded by its local brightness (0.62..1.18), with grey patches where the fBm noise is high. CPU bake.
static Texture2D SnowTex(string baseName) {
  if (snowTex.TryGetValue(baseName, out var have) && have) return have;
  var src = Resources.Load<Texture2D>("DordaLin/Soldier3/tex/" + baseName);
  if (!src) return null;
  // The bake is always square and capped. For example, a 2048x1024 source is blitted and stretched
  // to 1024x1024, or 512x512 on mobile.
  int W = Mathf.Min(src.width, Application.isMobilePlatform ? 512 : 1024), H = W;      // half-size on mobile
  // The active render target is swapped to read the pixels back and restored right after.
  var rt = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB); var prev = RenderTexture.active; Graphics.Blit(src, rt); RenderTexture.active = rt;
  var rd = new Texture2D(W, H, TextureFormat.RGBA32, false); rd.ReadPixels(new Rect(0, 0, W, H), 0, 0); rd.Apply(false);
  RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
  var px = rd.GetPixels32(); Object.Destroy(rd);
  int n = W * H;
  var lum = new float[n]; double s = 0; for (int i = 0; i < n; i++) { var p = px[i]; lum[i] = (0.30f * p.r + 0.59f * p.g + 0.11f * p.b) / 255f; s += lum[i]; }
  // The mean is floored at 0.05 so a near-black texture doesn't blow up the bl / mean ratio.
  float mean = Mathf.Max(0.05f, (float)(s / n));
  // For example, W 1024 gives R 10, so a window of 21 px; W 512 gives R 5, so 11 px.
  int R = Mathf.Max(2, W / 96);                                   // local window ~ 21 px at 1024
  // This is a summed-area table with an extra zero row and column, so any box sum needs just four
  // lookups and no edge tests.
  var sat = new double[(W + 1) * (H + 1)];
  for (int y = 0; y < H; y++) { double row = 0; for (int x = 0; x < W; x++) { row += lum[y * W + x]; sat[(y + 1) * (W + 1) + (x + 1)] = sat[y * (W + 1) + (x + 1)] + row; } }
  float warp = W / 512f;                                          // bakes authored at 512
  Color snow = new Color(0.86f, 0.875f, 0.89f), cav = new Color(0.27f, 0.29f, 0.26f), mid = new Color(0.42f, 0.44f, 0.40f);
  for (int y = 0; y < H; y++)
    for (int x = 0; x < W; x++) {
      int x0 = Mathf.Max(0, x - R), x1 = Mathf.Min(W, x + R + 1), y0 = Mathf.Max(0, y - R), y1 = Mathf.Min(H, y + R + 1);
      // The window is clipped at the borders, and the sum is divided by the clipped area, so edge
      // pixels still get a true average.
      float bl = (float)((sat[y1 * (W + 1) + x1] - sat[y0 * (W + 1) + x1] - sat[y1 * (W + 1) + x0] + sat[y0 * (W + 1) + x0]) / ((x1 - x0) * (y1 - y0)));
      // For example, bl / mean of 0.5 clamps to 0.62, and the pixel's own contrast adds at most
      // -15% to +12%.
      float b = Mathf.Clamp(bl / mean, 0.62f, 1.18f) * Mathf.Clamp(1f + (lum[y * W + x] - bl) * 0.35f, 0.85f, 1.12f);
      float macro = VNoise(x / (40f * warp), y / (40f * warp), 91), vein = VNoise(x / (9f * warp), y / (9f * warp), 97), micro = VNoise(x / (3.5f * warp), y / (3.5f * warp), 103);
      float occ = macro * 0.55f + vein * 0.33f + micro * 0.12f;
      var c = snow;
      // Above 0.66, the colour ramps to the cavity shade over a 0.03 band, so it is full cavity
      // from 0.69.
      if (occ > 0.66f) c = Color.Lerp(snow, cav, Mathf.Clamp01((occ - 0.66f) / 0.03f));
      else if (occ > 0.62f && vein > 0.6f) c = Color.Lerp(snow, mid, 0.6f);
      c *= b;
      px[y * W + x] = new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), 255);
    }
  var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = baseName + " snow" };
  tex.wrapMode = src.wrapMode; tex.anisoLevel = 2;
  // The second true here marks the texture non-readable once mipmaps are built, freeing the CPU
  // copy.
  tex.SetPixels32(px); tex.Apply(true, true);
  snowTex[baseName] = tex;
  return tex;
}
// One named split = its material : texture + gloss + tint, picked by the split's material name.
static Material MatFor(string mat, bool ru, string camo, int tone, bool vdv = false, string patch = "patch_ua_base", string module = "") {
  string m = mat.ToLowerInvariant();
  // An out-of-range tone is clamped to the first or last skin tone.
  Color skin = SkinTones[Mathf.Clamp(tone, 0, SkinTones.Length - 1)];
  // lens glass : one dark glossy material
  if (m.Contains("glass")) return Glass();
  // RU soldier : mi_ material names
  if (ru) {
    if (m.Contains("eye") && !m.Contains("lash")) return AAAMat("eye", 0.6f, Color.white);
    if (m.StartsWith("mi_body")) return AAAMat("ru_body", 0.25f, skin);
    if (m.StartsWith("mi_arms")) return AAAMat("ru_arms", 0.25f, skin);
    // This must come before the generic mi_head test, or balaclava headgear would get the helmet
    // camo.
    if (m.StartsWith("mi_head") && m.Contains("headgear") && module.StartsWith("RU_Balaclava")) return AAAMat("ru_head_a", 0.15f, Color.white);
    if (m.StartsWith("mi_head")) { if (!m.Contains("headgear")) return AAAMat("ru_face", 0.22f, skin); if (!m.Contains("colorb")) return module == "RU_Helmet_01" ? AAAMat("ru_head_green", 0.25f, Color.white, "tape_ru_head") : AAAMat(vdv && module == "RU_Helmet_02" ? "ru_head_emr_vdv" : "ru_head_emr", 0.22f, Color.white, "tape_ru_head"); return AAAMat("ru_head_b", 0.22f, Color.white); }
    if (m.Contains("tshirt")) return AAAMat("ru_tshirt_blue", 0.15f, Color.white);
    if (m.Contains("jacket")) return AAAMat(curRuArm == "patch_ru_vdv" ? "ru_jacket_emr_vdv" : curRuArm == "patch_ru_army" ? "ru_jacket_emr_army" : "ru_jacket_emr", 0.12f, Color.white, "tape_ru_shirt");
    if (m.Contains("pants")) return AAAMat("ru_pants_emr", 0.12f, Color.white, "tape_ru_pants");
    if (m.Contains("boots")) return AAAMat("ru_boots", 0.20f, Color.white);
    if (m.Contains("glove2")) return AAAMat("ru_glove2", 0.20f, Color.white);
    if (m.Contains("gloves")) return AAAMat("ru_gloves3", 0.20f, Color.white);
    if (m.Contains("vest")) return AAAMat(curRuVest == "patch_ru_vdv" ? "ru_vest_emr_vdv" : curRuVest == "patch_ru_army" ? "ru_vest_emr_army" : "ru_vest_emr", 0.15f, Color.white);
    if (m.Contains("pouches")) return AAAMat("ru_pouch_emr", 0.15f, Color.white);
    if (m.Contains("akmag")) return AAAMat("ru_akmag", 0.35f, Color.white);
    if (m.Contains("radio")) return AAAMat("ru_radio", 0.30f, Color.white);
    return AAAMat("ru_vest_emr", 0.15f, Color.white); }    // anything else : vest
  if (m == "eye") return AAAMat("eye", 0.6f, Color.white);
  if (m.StartsWith("m_body")) return AAAMat("body", 0.25f, skin);
  if (m.StartsWith("m_arms") || m == "uv1") return AAAMat("arms", 0.25f, skin);
  if (m.StartsWith("m_head") || m == "head") return AAAMat("face", 0.22f, skin);
  // ---- nouveau soldat (camouflages by variant) ----
  if (m == "uv2") return AAAMat("shirt_" + camo, 0.12f, Color.white, "tape_ua_shirt");
  if (m == "uv3") return AAAMat("pants_" + camo, 0.12f, Color.white, "tape_ua_pants");
  if (m == "uv4") return AAAMat("vest_" + camo, 0.15f, Color.white, "tape_ua_vest");
  if (m == "uv5") return AAAMat("pouch_" + camo, 0.15f, Color.white);
  if (m == "uv6") return AAAMat("head_" + camo, 0.18f, Color.white, "tape_ua_head");
  if (m == "uv7") return AAAMat("gloves_tan", 0.20f, Color.white);
  if (m.Contains("patches")) return AAAMat(patch, 0.30f, Color.white);    // sleeve patch = the loadout's team
  if (m.Contains("akmag")) return AAAMat("akmag", 0.35f, Color.white);
  return AAAMat("vest_" + camo, 0.15f, Color.white);                      // anything else : vest
}
// Loadout lookup : SetLook cache first, else the configured base variant (sweep-set slider)
static int LK(string k, int def, int n) {
  if (curLook == null) return Mathf.Clamp(def, 0, n - 1);
  // A cached pick is used only if it lies in 0..n-1; otherwise the team's base variant applies.
  if (curLook.TryGetValue(k, out var v) && v >= 0 && v < n) return v;
  var slot = WELook.Find(curTeam, k);
  return Mathf.Clamp(slot != null ? slot.Base : def, 0, n - 1);
}
// Camo of a module by its name prefix : hats, glasses and headphones take the helmet's
static string CamoOfModule(string mod, string top, string pants, string vest, string helm, string bala) {
  // The checks run in this order; any prefix not listed takes the vest camo.
  if (mod.StartsWith("Shirt")) return top; if (mod.StartsWith("Pants") || mod.StartsWith("Boots")) return pants;
  if (mod.StartsWith("Helmet") || mod.StartsWith("Hat") || mod.StartsWith("HeadPhones") || mod.StartsWith("Glasses")) return helm;
  if (mod.StartsWith("Balaclava")) return bala; return vest;
}
}
