using UnityEngine;

namespace DordaLin
{
    public static class WEScenes
    {
        /// These are the exact strings the player menu shows, so the menu and the
        /// game can never disagree about the version number.
        public const string Title = "DORDALIN WARFARE";
        public const string Version = "0.0.3";
        public static string VersionLine => "ALPHA PROTOTYPE  ·  VERSION " + Version;

        public const string BootScene = "Boot";
        public const string MenuScene = "MainMenu";
        public const string BattleScene = "Marnivka";
        /// The city block map.
        public const string EasternScene = "Bakhmut";
        /// The long road along the tree line to the village.
        public const string AndriivkaMap = "Andriivka";
        /// The airport map.
        public const string HostomelMap = "Hostomel";
        /// The forest trench front.
        public const string SerebMap = "Serebryanka";
        public const string BunkerMap = "Bunker";

        /// <summary>
        /// A null or empty name falls back to the battle map. CurrentMap is set before loading, so
        /// it can be read once the scene is up.
        /// </summary>
        public static void ToBattle(string scene = BattleScene)
        {
            CurrentMap = string.IsNullOrEmpty(scene) ? BattleScene : scene;
            WELoader.Load(SceneOf(CurrentMap), true);
        }

        /// The real scene a map name stands for: the other maps are all built inside the
        /// battle scene.
        public static string SceneOf(string map) =>
            map == EasternScene || map == AndriivkaMap || map == HostomelMap
            || map == BunkerMap || map == SerebMap
                ? BattleScene : map;

        /// <summary>
        /// This list must stay in step with SceneOf, or a map could be accepted here and then load
        /// the wrong scene.
        /// </summary>
        public static bool IsMap(string map) =>
            map == BattleScene || map == EasternScene || map == AndriivkaMap
            || map == HostomelMap || map == BunkerMap || map == SerebMap;

        /// What to call each scene in the hub list.
        public static readonly (string name, string scene, string text)[] Maps =
        {
            ("Hostomel", HostomelMap,
             "Antonov airport, Hostomel: the long runway, the aprons and the great hangar, " +
             "the military town and the houses of Hostomel. Russian paratroopers land by " +
             "helicopter from their far base in the north."),
            ("Andriivka", AndriivkaMap,
             "The 2000 metres of Andriivka: one long dirt road along a shelled tree line " +
             "with zigzag trenches, open fields on both sides, and the ruined village at " +
             "the end of the road."),
            ("Marnivka", BattleScene,
             "Open steppe on a trench front: two trench lines facing each other along burnt " +
             "tree belts, a cratered no man's land between them, a forward trench, burnt-out " +
             "vehicles on the roads and a ruined village in the east."),
            ("Serebryanka", SerebMap,
             "A shelled forest near Kreminna: two zigzag trench lines 70 metres apart in the " +
             "woods, communication trenches, hidden dugouts, fallen trees and barbed wire. " +
             "Close combat."),
            ("Bakhmut", EasternScene,
             "Street fighting in a city block: Soviet apartment blocks in the centre, " +
             "private houses on the edges, five squares to take."),
        };

        /// The map the player chose, remembered while the bootstrap loads its scene.
        public static string CurrentMap = BattleScene;

        public static void ToMenu()
        {
            // In cinema mode, the scene picker is shown instead of loading the menu.
            if (WECine.On) { WECine.ShowPicker(); return; }
            WELoader.Load(MenuScene, false);
        }
    }
}
