using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace DordaLin {
    public sealed class WEGameState : MonoBehaviour {
        public enum State { Menu, Playing, Paused }
        public static State Current { get; private set; } = State.Playing;
        public static bool Blocking => Current != State.Playing || WEEndScreen.Open;
        public static string Version => WEScenes.VersionLine;     // read by the menu
        WEBattle director;
        Canvas menuCanvas, pauseCanvas;

        /// <summary>
        /// No WEBattle on this object means this is the menu scene.
        /// </summary>
        bool MenuScene => !director;

        /// <summary>
        /// Preferences are loaded in Awake so they are ready before any Start reads them.
        /// </summary>
        void Awake() { WEPrefs.Load(); }

        void Start() {
            director = GetComponent<WEBattle>();
            // UI clicks need an EventSystem, so one is made when the scene has none.
            if (!FindFirstObjectByType<EventSystem>()) { var o = new GameObject("Event system"); o.AddComponent<EventSystem>(); o.AddComponent<StandaloneInputModule>(); }
            if (MenuScene) {
                menuCanvas = WEUi.Canvas(transform, "Main menu", 60);
                WEMainMenu.Build((RectTransform)menuCanvas.transform, () => WESettings.Show(), Application.Quit, Version);
                // a bunker wants to go straight into the battle: hide the menu without tearing it
                // down, so resume brings it back exactly as it was
                if (WEBunker.RoutePending) { menuCanvas.gameObject.SetActive(false); WEBunker.HiddenMenu = menuCanvas.gameObject; }
            } else {
                pauseCanvas = WEUi.Canvas(transform, "Pause menu", 60);
                BuildPause((RectTransform)pauseCanvas.transform);
            }
            Current = MenuScene ? State.Menu : State.Playing;
            Show();
        }

        /// <summary>
        /// Current is static and outlives the scene, so time and audio are restored here. A scene
        /// left while paused would otherwise leave the next one frozen and silent.
        /// </summary>
        void OnDestroy() { Time.timeScale = 1f; AudioListener.pause = false; }

        public void StartBattle() {
            // Ignored while a scene load is already running.
            if (WELoader.Busy) return;
            Current = State.Playing;
            WEScenes.ToBattle(WEMatch.Map);
        }
        public void ShowSettings() => WESettings.Show();

        public void Pause() {
            // Pause is only possible from play inside a battle scene.
            if (Current != State.Playing || MenuScene) return;
            Current = State.Paused;
            // online the clock keeps running for everyone, so the menu cannot stop it locally
            if (!WENet.Active) { Time.timeScale = 0f; AudioListener.pause = true; }
            Show();
        }

        public void Resume() {
            if (Current != State.Paused) return;
            Current = State.Playing;
            Time.timeScale = 1f;
            AudioListener.pause = false;
            // The cursor is relocked only when a soldier is possessed.
            if (director && director.Mode == WEBattle.ViewMode.Possessed) { WECursor.lockState = CursorLockMode.Locked; WECursor.visible = false; }
            Show();
        }

        public void ToMenu() {
            if (WELoader.Busy) return;
            // Current is reset before leaving, so a paused state does not follow into the menu
            // scene.
            Current = State.Playing;
            Time.timeScale = 1f;
            AudioListener.pause = false;
            WEScenes.ToMenu();
        }

        /// <summary>The pause menu of a battle: resume, the settings, FPS BOOST as on the settings
        /// page, and the way out to the menu.</summary>
        void BuildPause(RectTransform root) {
            WEUi.Fill(WEUi.Box(root, "Shade", new Color(0f, 0f, 0f, 0.6f)).rectTransform);
            var centre = new Vector2(0.5f, 0.5f);
            WEUi.Place(WEUi.Label(root, "PAUSE", 56, WEUiSkin.Text, TextAnchor.MiddleCenter, true).rectTransform, centre, new Vector2(0, 250), new Vector2(800, 70));
            WEUi.Place(WEUi.Label(root, WENet.Active ? "The war goes on while you are in this menu." : "The battle is stopped.", 22, WEUiSkin.Muted, TextAnchor.MiddleCenter).rectTransform,
                centre, new Vector2(0, 190), new Vector2(800, 30));
            Text boost = null;
            System.Action[] acts = { Resume, ShowSettings,
                () => { WEPerfMode.Boost = !WEPerfMode.Boost; WEPerfMode.Reapply(); WEPrefs.Apply(false); boost.text = BoostText; },
                ToMenu };
            string[] names = { "RESUME", "SETTINGS", "FPS BOOST", "LEAVE THE BATTLE" };
            for (int i = 0; i < names.Length; i++) {
                var b = WEUi.MakeButton(root, names[i], null, i == 3 ? WEUi.Bad : WEUiSkin.Accent, acts[i], 26, false);
                WEUi.Place((RectTransform)b.Button.transform, centre, new Vector2(0, 100 - 80 * i), new Vector2(460, 64));
                if (i == 2) { boost = b.Label; boost.text = BoostText; }
            }
        }

        static string BoostText => WELang.T("FPS BOOST") + " : " + WELang.T(WEPerfMode.Boost ? "ON" : "OFF");

        void Show() {
            if (menuCanvas) menuCanvas.gameObject.SetActive(Current == State.Menu && !WEBunker.RoutePending);
            if (pauseCanvas) pauseCanvas.gameObject.SetActive(Current == State.Paused);
            // The cursor is freed whenever not playing. Locking it again is left to Resume.
            if (Current != State.Playing) { WECursor.lockState = CursorLockMode.None; WECursor.visible = true; }
        }

        void Update() {
            if (WECine.On) return;   // scripted-shot keys (1-5, F6) are for the director, not the pause menu
            if (!WETouch.GetKeyDown(KeyCode.Escape)) return;
            // While settings are open, escape does nothing here.
            if (WESettings.Open) return;
            // escape peels one layer at a time and never falls through to the pause menu:
            // the menu nav above it is flat, so escape has to close it or it would dead-end
            if (WEBunker.PanelOpen) { WEBunker.ClosePanels(); return; }
            // In the menu scene escape does nothing.
            if (Current == State.Playing && !MenuScene) Pause();
            else if (Current == State.Paused) Resume();
        }
    }
}
