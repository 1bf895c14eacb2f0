using UnityEngine;
using UnityEngine.EventSystems;
namespace DordaLin {
    public sealed class WEGameState : MonoBehaviour {
        public enum State { Menu, Playing, Paused }
        public static State Current { get; private set; } = State.Playing;
        public static bool Blocking => Current != State.Playing || WEEndScreen.Open;
        public static string Version => WEScenes.VersionLine;     // read by the menu
        WEBattle director;
        Canvas menuCanvas;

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

        void Show() {
            if (menuCanvas) menuCanvas.gameObject.SetActive(Current == State.Menu);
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
