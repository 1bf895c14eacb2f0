/*
 * Drives the game through its screens as a player would, and checks the menu, pause, settings,
 * bunker terminal, payments, armory and quest pay. Tests start from Game.Menu, Game.Boot or
 * Game.Battle, act only through InputState keys and mouse, and read what is shown from
 * ScreenRecord.Last. Game.Frames runs between steps so the game sees each input. Waits poll frame
 * by frame up to a frame cap and then assert, so a missed state fails with a message instead of
 * hanging. Tests that change saved data or global flags call Game.FreshData or set the flag back
 * in a finally block.
 */
using System.Linq;
using Billing;
using DordaLin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// This is a substring match over every recorded element, so "OFFLINE" also matches a
        /// longer label that contains it.
        /// </summary>
        static bool OnScreen(string text) => ScreenRecord.Last.Any(e => e.Text.Contains(text));

        // A click on the first control whose text holds this, as the player's `click "text"`.
        static void Click(string text)
        {
            // Several controls can match the substring; a clickable match is preferred below.
            var hits = ScreenRecord.Last.Where(e => e.Text.Contains(text)).ToList();
            // When nothing matches, the failure message lists every text on screen, joined by " |
            // ".
            Assert.True(hits.Count > 0, "nothing on screen reads " + text + ": " + string.Join(" | ", ScreenRecord.Last.Select(e => e.Text)));
            var e0 = hits.FirstOrDefault(e => e.Clickable);
            // A null Text here means no match was clickable, so the first match is clicked
            // instead.
            if (e0.Text == null) e0 = hits[0];
            // ScreenRecord rects count y downward and the mouse counts it upward, so y is flipped:
            // a centre at y 100 on a 1080-high screen becomes mouse y 980. Each step gets its own
            // frame so the move, press and release are seen apart.
            InputState.MoveMouse(new Vector2(e0.Rect.center.x, Screen.height - e0.Rect.center.y)); Game.Frames(1);
            InputState.KeyDown(KeyCode.Mouse0); Game.Frames(1);
            InputState.KeyUp(KeyCode.Mouse0); Game.Frames(1);
        }

        // The main menu as a return from a battle opens it: its first page.
        static void MainMenu()
        {
            Game.Menu();
            WELang.Lang = 0;    // the menu in English, whatever an earlier test chose
            SceneManager.LoadScene("MainMenu");
            // The scene loads on a later frame, so a few frames must pass before ScreenRecord
            // shows the menu.
            Game.Frames(5);
        }

        [Fact]
        public void TheGameStartsOnTheMainMenuWithItsEntries()
        {
            MainMenu();
            Assert.Equal("MainMenu", Game.Scene);
            // At least one WEScene in the loaded scene must be of the Menu kind.
            Assert.Contains(Object.FindObjectsOfType<WEScene>(), s => s.Scene == WEScene.Kind.Menu);
            Assert.Equal(WEGameState.State.Menu, WEGameState.Current);
            foreach (string entry in new[] { "PLAY ONLINE", "OFFLINE", "ARMORY", "SHOP", "GET VIP", "SETTINGS", "QUESTS", "QUIT" })
                Assert.True(OnScreen(entry), entry + " is not on the main menu");
            // Escape on the menu pauses nothing.
            VehicleTests.Press(KeyCode.Escape);
            Assert.Equal(WEGameState.State.Menu, WEGameState.Current);
        }

        [Fact]
        public void TheOfflinePageStartsABattleThatEscapePausesAndResumes()
        {
            MainMenu();
            Click("OFFLINE");
            Game.Frames(5);
            Click("MARNIVKA");
            Click("START THE BATTLE");
            // Polls for up to 600 frames and stops as soon as both a battle instance and an active
            // trench field exist.
            for (int i = 0; i < 600 && !(WEBattle.Instance && WETrenchField.Active); i++) Game.Frames(1);
            Assert.True(WEBattle.Instance, "no battle from the Offline page");
            // The scene name differs in case from the button text "MARNIVKA".
            Assert.Equal("Marnivka", Game.Scene);
            Assert.True(WENet.OfflineWar);
            // Playing can come later than the battle object, so it gets its own wait.
            for (int i = 0; i < 600 && WEGameState.Current != WEGameState.State.Playing; i++) Game.Frames(1);
            Assert.Equal(WEGameState.State.Playing, WEGameState.Current);

            VehicleTests.Press(KeyCode.Escape);
            Assert.Equal(WEGameState.State.Paused, WEGameState.Current);
            // Pausing must free the cursor so the pause menu can be clicked.
            Assert.Equal(CursorLockMode.None, WECursor.lockState);
            VehicleTests.Press(KeyCode.Escape);
            Assert.Equal(WEGameState.State.Playing, WEGameState.Current);

            // The pause menu: RESUME plays on, LEAVE THE BATTLE reaches the menu, and a new battle starts from there.
            VehicleTests.Press(KeyCode.Escape);
            // The Escape just before this one opened the pause menu that holds RESUME.
            Click("RESUME");
            Assert.Equal(WEGameState.State.Playing, WEGameState.Current);
            Assert.False(OnScreen("LEAVE THE BATTLE"));
            VehicleTests.Press(KeyCode.Escape);
            Click("LEAVE THE BATTLE");
            // Leaving needs frames to unload the battle and load the menu scene.
            Game.Frames(120);
            Assert.Equal("MainMenu", Game.Scene);
            // After leaving, the network side must no longer be active before a new battle is
            // hosted.
            Assert.False(WENet.Active);
            Click("OFFLINE");
            Game.Frames(5);
            // No map is clicked this time; the battle starts from the Offline page as it opens.
            Click("START THE BATTLE");
            for (int i = 0; i < 600 && !(WEBattle.Instance && WETrenchField.Active); i++) Game.Frames(1);
            Assert.True(WEBattle.Instance, "no battle after leaving one");
        }

        [Fact]
        public void SettingsKeepTheirClicksFromTheMenuUnderThem()
        {
            MainMenu();
            // The OFFLINE button's position is taken before Settings covers it, so the raw click
            // below lands on that spot.
            var offline = ScreenRecord.Last.First(e => e.Clickable && e.Text.Contains("OFFLINE"));
            Click("SETTINGS");
            Assert.True(WESettings.Open);
            // A click at the covered button's spot while Settings is open must not reach the menu
            // underneath.
            InputState.MoveMouse(new Vector2(offline.Rect.center.x, Screen.height - offline.Rect.center.y)); Game.Frames(1);
            InputState.KeyDown(KeyCode.Mouse0); Game.Frames(1);
            InputState.KeyUp(KeyCode.Mouse0); Game.Frames(1);
            // Settings is closed from code, so no further click could open the Offline page by
            // mistake.
            WESettings.Hide();
            Game.Frames(2);
            // Had the click gone through, the Offline page, which shows START THE BATTLE, would be
            // on screen.
            Assert.False(OnScreen("START THE BATTLE"), "the click went through Settings to the menu");
            Assert.True(OnScreen("PLAY ONLINE"));
        }

        [Fact]
        public void OutsideBatchModeTheGameStartsInTheBunkerAndTheMenuRowBringsHimBack()
        {
            Game.Menu();
            // With BatchMode off the Boot scene takes its non-batch start; the finally block turns
            // it back on.
            Application.BatchMode = false;
            try
            {
                SceneManager.LoadScene("Boot");
                bool menuShown = false;
                // For up to 1200 frames, menuShown records any frame where the main menu was
                // visible while the bunker route was still pending.
                for (int i = 0; i < 1200 && !(WEBunker.On && WENet.MySoldier); i++) { Game.Frames(1); menuShown |= WEBunker.RoutePending && OnScreen("PLAY ONLINE"); }
                Assert.True(WEBunker.On, "the game did not start in the bunker");
                Assert.False(menuShown, "the menu showed while the route home was pending");
                Assert.False(WEBunker.RoutePending);

                // He walks to his bunker's terminal; [E] opens it, and its Offline row opens that menu page.
                WEBrain me = WENet.MySoldier;
                // The nearest terminal is chosen by squared distance, which orders the same as
                // distance without a square root.
                Vector3 terminal = Object.FindObjectsOfType<Transform>().Where(t => t.name == "WE bunker terminal")
                    .Select(t => t.position).OrderBy(p => (p - me.Here).sqrMagnitude).First();
                // Walks for at most 60 * 30 = 1800 frames, until the terminal prompt text appears.
                for (int i = 0; i < 60 * 30 && !OnScreen(WELang.T("Terminal")); i++)
                {
                    Vector3 d = terminal - me.Here, f = Camera.main.transform.forward;
                    // Both vectors are flattened to the ground plane so a height difference does
                    // not steer the soldier.
                    d.y = f.y = 0f;
                    f.Normalize();
                    // Cross(up, forward) is the camera's right: forward (0,0,1) gives (1,0,0).
                    Vector3 r = Vector3.Cross(Vector3.up, f);
                    // A key is held only while the target lies more than 0.3 along its axis. With
                    // d = (2,0,0.1) and forward (0,0,1), both W and S are up and D is down.
                    foreach (var (key, on) in new[] { (KeyCode.W, Vector3.Dot(d, f) > 0.3f), (KeyCode.S, Vector3.Dot(d, f) < -0.3f),
                        (KeyCode.D, Vector3.Dot(d, r) > 0.3f), (KeyCode.A, Vector3.Dot(d, r) < -0.3f) })
                        if (on) InputState.KeyDown(key); else InputState.KeyUp(key);
                    Game.Frames(1);
                }
                // The movement keys are released before E so the soldier stands still at the
                // terminal.
                BattleTests.Release(KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D);
                VehicleTests.Press(KeyCode.E);
                Assert.True(WEBunker.MenuOpen, "no terminal at hand");
                // The row label goes through WELang.T, unlike the English literals used on the
                // main menu.
                Click(WELang.T("Offline"));
                for (int i = 0; i < 600 && !OnScreen("START THE BATTLE"); i++) Game.Frames(1);
                Assert.Equal("MainMenu", Game.Scene);
                Assert.True(OnScreen("START THE BATTLE"), "the terminal's Offline row did not open the Offline page");

                Click("BACK");
                for (int i = 0; i < 600 && WELoader.Busy; i++) Game.Frames(1);   // the loader's cover fades first
                // BUNKER is a row of the main menu, reached after BACK leaves the Offline page.
                Click("BUNKER");
                for (int i = 0; i < 1200 && !WEBunker.On; i++) Game.Frames(1);
                Assert.True(WEBunker.On, "the menu's Bunker row did not bring him home");
            }
            finally
            {
                Application.BatchMode = true;
                Game.Menu();
            }
        }

        [Fact]
        public void AnAccountNotLinkedOpensNoPaymentAndEachPaymentIsHandedOverOnce()
        {
            // Boot plus fresh data gives an account with no purchases and a known starting
            // balance.
            Game.Boot();
            Game.FreshData();
            try
            {
                WEAccount.Refresh();
                // Not linked: no payment page opens.
                WEAccount.OpenPay("vip", 10);
                Assert.NotEqual("", WEAccount.LastError);

                // The billing side marks VIP paid; the account sees it only on Refresh.
                BillingClient.SetPaid("vip", true);
                WEAccount.Refresh();
                // A second Refresh must not hand the payment over again, so the balance stays at
                // 3000 and not more.
                WEAccount.Refresh();
                Assert.True(WEAccount.Vip);
                Assert.Equal(3000, WEBravo.Balance);
                // WEShop.Product(1000) names the 1000-coin product; one delivery takes the balance
                // from 3000 to 4000.
                BillingClient.SetPaid(WEShop.Product(1000), true);
                WEAccount.Refresh();
                WEAccount.Refresh();
                Assert.Equal(4000, WEBravo.Balance);
                // A VIP earns half as much again in battle, not on gifts.
                WEBravo.Add(100, "enemy killed");
                // 100 earned in battle becomes 150 for a VIP: 4000 + 150 = 4150.
                Assert.Equal(4150, WEBravo.Balance);
            }
            finally
            {
                // Unpaying VIP and refreshing keeps VIP from carrying into other tests.
                BillingClient.SetPaid("vip", false);
                WEAccount.Refresh();
                Game.FreshData();
            }
        }

        [Fact]
        public void TheArmorySellsToWhoCanPayAndHasTheLevelAndEquipsWhatIsOwned()
        {
            Game.Boot();
            Game.FreshData();
            try
            {
                var m4 = WEBravo.Find("w:m4a1");
                Assert.False(WEBravo.Owns(m4.Id));
                // The balance is set straight in PlayerPrefs; 100000 is far above the price, so
                // only the level check can refuse.
                PlayerPrefs.SetInt("we.brv", 100000);
                Assert.False(WEBravo.Buy(m4), "bought below the level");
                Assert.Contains("Level", WEBravo.FailText);

                PlayerPrefs.SetInt("we.xp", WEXp.XpFor(30));
                // One coin short, so the fail text must report exactly 1 missing.
                PlayerPrefs.SetInt("we.brv", m4.Price - 1);
                Assert.False(WEBravo.Buy(m4), "bought without the money");
                Assert.Contains("1 BRV missing", WEBravo.FailText);

                // Price plus 10 must leave exactly 10 after the purchase.
                PlayerPrefs.SetInt("we.brv", m4.Price + 10);
                Assert.True(WEBravo.Buy(m4), WEBravo.FailText);
                Assert.Equal(10, WEBravo.Balance);
                Assert.True(WEBravo.Owns(m4.Id));
                Assert.False(WEBravo.Buy(m4), "bought twice");

                // Equipped for the side it belongs to; the issue rifle elsewhere.
                WEBravo.Equip(m4, 0);
                // Side 0 gets m4a1; side 1 must keep another weapon.
                Assert.Equal("m4a1", WEBravo.EquippedWeapon(0, true));
                Assert.True(WEBravo.IsEquipped(m4, 0));
                Assert.NotEqual("m4a1", WEBravo.EquippedWeapon(1, true));
                // What is not owned is not equipped.
                WEBravo.Equip(WEBravo.Find("d:2"), 0);
                // Equipping the unowned drone leaves the equipped drone at 0.
                Assert.Equal(0, WEBravo.EquippedDrone());
                // A gift code the service does not know pays nothing.
                Assert.False(WEBravo.Admin("x", 100));
                Assert.Equal(10, WEBravo.Balance);
            }
            finally { Game.FreshData(); }
        }

        [Fact]
        public void KillsInABattlePayAndCountForTodaysQuestsEachPaidOnce()
        {
            var bt = Game.Battle();
            WEBrain me = BattleTests.Player(bt);
            Game.FreshData();
            Game.Frames(2);
            try
            {
                // The player's kills are paid as the battle counts them.
                int kills = WEXp.Stat("kills");
                me.Kills += 1;
                Game.Frames(2);
                Assert.Equal(kills + 1, WEXp.Stat("kills"));
                // At least 25 is expected because fresh data started from a zero-kill,
                // zero-balance state.
                Assert.True(WEBravo.Balance >= 25, "the kill was not paid");
                // The first kill earns the first war trophy, and the screen says so.
                Assert.True(Game.OnScreen(WELang.T("New war trophy!")), "no trophy popup for the first kill");
                int start = WEBravo.Balance;

                // Enough kills, headshots and points for any day's quests but the timed ones.
                for (int i = 0; i < 12; i++) WEBravo.Add(25, "enemy killed (headshot)");
                WEBravo.Add(50, "point captured"); WEBravo.Add(50, "point captured");
                // Whatever rises beyond the 12 * 25 + 2 * 50 = 400 added directly is counted as
                // quest pay.
                int paid = WEBravo.Balance - start - 12 * 25 - 100;
                // Reads the done flags of quests 0 to 2 from PlayerPrefs.
                int done = Enumerable.Range(0, 3).Count(i => PlayerPrefs.GetInt("we.q." + i + ".done", 0) == 1);
                Assert.True(done >= 1, "no quest done today");
                // Each done quest must have paid at least 100.
                Assert.True(paid >= 100 * done, "quests paid " + paid);

                // Done quests pay nothing more.
                int before = WEBravo.Balance;
                for (int i = 0; i < 12; i++) WEBravo.Add(25, "enemy killed (headshot)");
                WEBravo.Add(50, "point captured"); WEBravo.Add(50, "point captured");
                // With the quests already done, the same adds must raise the balance by exactly
                // 400.
                Assert.Equal(before + 12 * 25 + 100, WEBravo.Balance);
            }
            finally { Game.FreshData(); }
        }
    }
}
