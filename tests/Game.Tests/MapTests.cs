using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaLin;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Game.Tests
{
    public class MapTests
    {
        // Rays are cast a little off the ground's chunk lines (the stand-in misses a ray running
        // exactly along a mesh's bounding box face).
        static readonly Vector3 Off = new Vector3(0.37f, 0f, 0.41f);

        // What is under that spot, through any soldier standing on it.
        static RaycastHit Down(Vector3 at)
        {
            var hits = Physics.RaycastAll(at + Vector3.up * 50f, Vector3.down, 200f, ~0, QueryTriggerInteraction.Ignore).Where(h => !WEShotQuery.ZoneOf(h.collider)).OrderBy(h => h.distance).ToList();
            Assert.True(hits.Count > 0, "nothing under " + at);
            return hits[0];
        }

        // The ground as built, walkable, round both bases, and the base hamlets where men land.
        static void BasesStandOnGround(WEBattle battle)
        {
            for (int t = 0; t < 2; t++)
            {
                Vector3 at = battle.Teams[t].Base.position + Off;
                var hit = Down(at);
                Assert.StartsWith("WE ground", hit.collider.name);
                Assert.Equal(WETrenchField.HeightAt(at), hit.point.y, 1);
                Assert.True(NavMesh.SamplePosition(at, out _, 4f, NavMesh.AllAreas), "no walkable ground at base " + t);
                var spawn = WETrenchField.HamletSpawn(t);
                Assert.True(spawn.HasValue && WESafeZone.InBase(spawn.Value, t), "no hamlet spawn in base " + t);
                Assert.True(WETrenchField.NoDigZone(at));
            }
        }

        static List<string> Notices(WEBattle battle)
        {
            var l = new List<string>();
            battle.Notice += n => l.Add(n);
            return l;
        }

        [Fact]
        public void MarnivkaIsBuiltWithItsTrenchesBelowTheGroundAndNoDiggingInThem()
        {
            var battle = Game.Battle();
            Assert.True(WETrenchField.Active);
            BasesStandOnGround(battle);
            float ground = WETrenchField.HeightAt(battle.Teams[0].Base.position);
            // The first trench on the way from the Ukrainian base to the Russian one.
            Vector3 trench = Vector3.zero;
            for (float z = -110f; z < 110f && trench == Vector3.zero; z += 0.25f)
                if (WETrenchField.NearMapTrench(new Vector3(0.3f, 0f, z), 0.3f)) trench = new Vector3(0.3f, 0f, z);
            Assert.NotEqual(Vector3.zero, trench);
            Assert.True(WETrenchField.HeightAt(trench) < ground - 1.5f, "a trench only " + (ground - WETrenchField.HeightAt(trench)) + " m deep");
            Assert.Equal(WETrenchField.HeightAt(trench), Down(trench).point.y, 1);
            Assert.True(WETrenchField.NoDigZone(trench) && WETrenchField.NearMapTrench(trench, 4.5f));
            var open = new Vector3(60.3f, 0f, -19.7f);
            Assert.False(WETrenchField.NoDigZone(open) || WETrenchField.NearMapTrench(open, 4.5f));
        }

        [Fact]
        public void ASpadeLowersTheGroundAheadStepByStepDownToFullDepth()
        {
            Game.Battle();
            try
            {
                Vector3 at = new Vector3(60.3f, 0f, -19.7f), ahead = at + Vector3.forward * 1.2f;
                float h0 = WETrenchField.HeightAt(ahead);
                Assert.True(WETrenchField.Dig(at, Vector3.forward));
                Assert.Equal(h0 - 0.45f, WETrenchField.HeightAt(ahead), 2);
                Assert.Equal(h0 - 0.45f, Down(ahead).point.y, 2);
                // A spade's depth a stroke in the middle, never deeper than 1.8 m; the sloping rim
                // takes half a spade a stroke, and once it too is down nothing more is dug.
                var depth = new List<float> { h0 - WETrenchField.HeightAt(ahead) };
                while (depth.Count < 12 && WETrenchField.Dig(at, Vector3.forward)) depth.Add(h0 - WETrenchField.HeightAt(ahead));
                Assert.Equal(new[] { 0.45f, 0.9f, 1.35f, 1.8f, 1.8f, 1.8f, 1.8f, 1.8f }, depth.Select(d => Mathf.Round(d * 100f) / 100f));
            }
            finally { Game.Menu(); }
            Assert.False(WETrenchField.Dig(new Vector3(40.3f, 0f, 0.3f), Vector3.forward));
        }

        [Fact]
        public void TheBunkerHasItsFloorItsBunksAndAFiringRangeWhoseTargetsFallAndStandUp()
        {
            var battle = Game.Battle("Bunker");
            var notices = Notices(battle);
            try
            {
                Assert.True(WEBunker.On);
                Assert.False(WETrenchField.Active || WEFrontGame.Active);
                for (int i = 0; i < 600 && !(WENet.MySoldier && WENet.MySoldier.Alive); i++) Engine.Frame();
                var me = WENet.MySoldier;
                Vector3 bunk = WEBunker.SpawnAt(WENet.MyId, out _);
                // Under the bunk, past the soldier's own body lying there.
                var floor = Physics.RaycastAll(bunk + Vector3.up, Vector3.down, 3f).Where(h => !WEShotQuery.ZoneOf(h.collider)).OrderBy(h => h.distance).First();
                Assert.Equal("WE bunker floor", floor.collider.name);
                Assert.InRange(me.Here.y, bunk.y, bunk.y + 3f);      // he is down in the bunker
                Assert.False(WEBunker.CanFire(bunk));

                // The firing line, in the room's own frame: the counter stands just in front of it.
                var counter = Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None)
                    .First(c => c.name == "WE bunker counter" && c.transform.parent.name == "WE bunker UA").transform;
                Vector3 line = counter.parent.TransformPoint(new Vector3(0f, 1f, counter.localPosition.z - 1f));
                Assert.True(WEBunker.CanFire(line));
                Assert.False(WEBunker.CanFire(counter.parent.TransformPoint(new Vector3(0f, 1f, 20f))));

                // Nobody is hurt down here.
                var other = WEBrain.All.First(b => b && b.Alive && b.Team == 1);
                battle.Host.Strike(other.Body, me.Body.Body.Chest, me.Here, Vector3.back, Vector3.forward, 2f, true);
                Assert.Null(me.Body.LastAttacker);

                var board = Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).First(c => c.name == "WE bunker target board");
                WEBunker.Struck(board);
                WEBunker.Struck(board);       // already down
                Assert.Single(notices, n => n.StartsWith(WELang.T("Hit")));
                Game.Seconds(3f);
                WEBunker.Struck(board);
                Assert.Equal(2, notices.Count(n => n.StartsWith(WELang.T("Hit"))));
                Assert.EndsWith(" · 2", notices.Last(n => n.StartsWith(WELang.T("Hit"))));
            }
            finally { Game.Menu(); }
        }

        [Fact]
        public void EveryOfferedMapBuildsAndAMapLayoutFileMovesAndRemovesItsObjects()
        {
            // The map editor's file: one house moved and turned, another taken out.
            string file = Path.Combine(Application.persistentDataPath, "layout_Andriivka.txt");
            File.WriteAllText(file, "# test\nHOUSE-2 300 0 50 90\nHOUSE-3 -\n");
            try
            {
                // Marnivka has its own test; Hostomel is left out: its build alone takes some 14 s.
                foreach (var map in WEScenes.Maps.Select(m => m.scene).Where(m => m != WEScenes.HostomelMap && m != WEScenes.BattleScene))
                {
                    var battle = Game.Battle(map);
                    Assert.True(WETrenchField.Active, map);
                    Assert.Equal(map, WEMatch.Map);
                    BasesStandOnGround(battle);
                    Assert.All(WEBrain.All.Where(b => b && b.Alive), b => Assert.True(WESafeZone.InBase(b.Here, b.Team), map + ": " + b.name + " is not at his base"));
                    if (map != WEScenes.AndriivkaMap) continue;
                    var moved = WEMapLayout.Entries.Single(e => e.Id == "HOUSE-2");
                    Assert.True(moved.Go);
                    Assert.Equal(new Vector3(300f, 0f, 50f), moved.Go.transform.position);
                    Assert.Equal(90f, moved.Go.transform.eulerAngles.y, 1);
                    Assert.False(WEMapLayout.Entries.Single(e => e.Id == "HOUSE-3").Go);
                    Assert.True(WEMapLayout.Entries.Single(e => e.Id == "HOUSE-4").Go);
                }
            }
            finally
            {
                File.Delete(file);
                Game.Menu();
            }
        }
    }
}
