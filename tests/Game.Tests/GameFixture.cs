using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    // The game keeps its state in statics, as a Unity game does: tests run one at a time, each
    // with its own data folder (PlayerPrefs) and a set static field put back where needed.
    public static class Game
    {
        public static void FreshData()
        {
            Application.DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Application.DataFolder);
            PlayerPrefs.Reload();
        }

        // A restart: PlayerPrefs read again from the file, and a class's "already loaded" flag cleared.
        public static void Restart(Type type, string field, object value)
        {
            PlayerPrefs.Reload();
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }
    }
}
