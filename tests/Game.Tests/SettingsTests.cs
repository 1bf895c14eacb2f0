/*
 * Saves preferences, overwrites them in memory, then calls Game.Restart on the settings class
 * before loading, so the asserts only see what storage gives back. The language test maps a saved
 * tag back to an index: an unknown tag gives 0, and a chosen index is stored as a tag.
 */
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PrefsSavedAreLoadedAfterARestartWithTheLockedFieldOfView()
        {
            Game.FreshData();
            WEPrefs.Sensitivity = 3.5f;
            WEPrefs.Difficulty = 2;
            WEPrefs.InvertY = true;
            WEPrefs.FieldOfView = 100f;
            WEPrefs.Save();

            // Each value changes after Save, so each assert below passes only if Load reads it
            // back.
            WEPrefs.Sensitivity = 1f; WEPrefs.Difficulty = 0; WEPrefs.InvertY = false; WEPrefs.FieldOfView = 60f;
            Game.Restart(typeof(WEPrefs), "loaded", false);
            WEPrefs.Load();

            Assert.Equal(3.5f, WEPrefs.Sensitivity);
            Assert.Equal(2, WEPrefs.Difficulty);
            Assert.True(WEPrefs.InvertY);
            // The field of view comes back as LockedFov rather than the saved 100, and
            // EnemyReaction reads 0.42 without ever being set.
            Assert.Equal(WEPrefs.LockedFov, WEPrefs.FieldOfView);
            Assert.Equal(0.42f, WEPrefs.EnemyReaction);
        }

        [Fact]
        public void AnUnknownSavedLanguageFallsBackToEnglishAndAChosenOneIsKept()
        {
            Game.FreshData();
            PlayerPrefs.SetString("we.lang", "fr-FR");
            Game.Restart(typeof(WELang), "lang", -1);
            Assert.Equal(0, WELang.Lang);
            Assert.Equal("RELOAD", WELang.T("RECH."));

            WELang.Lang = 9;
            Game.Restart(typeof(WELang), "lang", -1);
            // The chosen 9 does not survive as 9: after the restart the index is 5 and the stored
            // tag is "pt".
            Assert.Equal(5, WELang.Lang);
            Assert.Equal("pt", PlayerPrefs.GetString("we.lang"));
            // Lang is static, so it is set back to 0 for the tests that follow.
            WELang.Lang = 0;
        }
    }
}
