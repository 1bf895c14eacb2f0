/*
 * Draws a small red square at screen centre while the possessed body aims down sights with an MG5
 * that has no fitted optic. Need creates one persistent instance on first call, and that instance
 * then checks every condition on each OnGUI pass.
 */
using UnityEngine;
using DordaLin;

// Red dot drawn for the MG5 when aiming down sights without an optic.
public class WEMg5Dot : MonoBehaviour
{
    static WEMg5Dot inst;

    void Awake()
    {
        // We draw through IMGUI only.
        useGUILayout = false;
    }

    public static void Need()
    {
        // Unity's null check also catches a destroyed instance, so a later call rebuilds the
        // object.
        if (inst) return;
        GameObject go = new GameObject("DordaLin MG5 dot");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<WEMg5Dot>();
    }

    void OnGUI()
    {
        WEBattle b = WEBattle.Instance;
        if (!b || !b.AimingDownSights || !WEKinView.Active) return;
        WEBrain brain = b.Possessed;
        WEGun rifle = brain && brain.Body ? brain.Body.Rifle : null;
        if (!rifle || rifle.Def == null || rifle.Def.Id != "mg5") return;
        // A fitted optic draws its own sight.
        if (rifle.transform.Find("WE red dot") || rifle.transform.Find("WE holo")
            || rifle.transform.Find("WE holo T") || rifle.transform.Find("WE acog")
            || rifle.transform.Find("WE scope") || rifle.transform.Find("WE reap")
            || rifle.transform.Find("WE 1p29") || rifle.transform.Find("WE aimpoint"))
            return;
        // At a height of 1080 px the dot is 6.48 px; below about 667 px it stays at 4 px.
        float d = Mathf.Max(4f, Screen.height * 0.006f);
        GUI.color = new Color(1f, 0.12f, 0.08f, 0.95f);
        GUI.DrawTexture(new Rect(Screen.width * 0.5f - d * 0.5f, Screen.height * 0.5f - d * 0.5f, d, d),
                        Texture2D.whiteTexture);
        // Restores the tint so later IMGUI drawing isn't reddened.
        GUI.color = Color.white;
    }
}
