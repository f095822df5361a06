using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GeoMythicaAccess.Example;
using UnityEngine;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class NavigationTests
    {
        // The clips the plug-in played since the last call, in order.
        internal static string Played()
        {
            var s = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            string r = string.Join(" ", s.SelectMany(a => a.played).OrderBy(p => p.at).Select(p => p.clip.name));
            foreach (var a in s) a.played.Clear();
            return r;
        }

        static void Hold(int vk, int frames) { Host.Hold(vk, true); Game.Frames(frames); Host.Hold(vk, false); Game.Frames(3); }

        // Job 7: Page Down/Up step through the nearby list nearest first, with a locked exit's reason and a spot's label;
        // Home gives directions, End reads the list; after going out and back the exit reads "visited"; Shift+Page Down filters.
        [Fact]
        public void NearbyListStepsReadsAndMarksVisited()
        {
            DungeonInstance d = Game.NewGame();
            Game.Get<HashSet<string>>("visitedAreas").Remove("W:world");
            Game.Mark();
            foreach (string k in new[] { "PageDown", "PageDown", "PageDown", "PageDown", "PageUp", "Home", "End" }) Game.Press(k);
            string[] s = Game.Spoken().Split('\n');
            string exit = "Exit to Green valley, closed for now. Pressing Confirm says: The door is locked., 2 east 4 north, 6 tiles";
            Assert.EndsWith("Bank, 3 west 1 south, 4 tiles. 1 of 7", s[0]);
            Assert.EndsWith("Old man, 2 west 3 south, 5 tiles. 2 of 7", s[1]);
            Assert.EndsWith(exit + ". 3 of 7", s[2]);
            Assert.EndsWith("Shop, 6 east 1 south, 7 tiles. 4 of 7", s[3]);
            Assert.EndsWith(exit + ". 3 of 7", s[4]);
            Assert.EndsWith(exit + ". Directions: 2 northeast, 2 north. Then face north and press Confirm.", s[5]);
            Assert.Contains("Chest, unopened, 5 east 3 north, 8 tiles. Enemy Slime", s[6]);
            // Out through the door with the key, and back in from the world map.
            Host.Flags.Add("old key");
            d.playerCharacter.pos = Host.Tile(6, 1); d.playerCharacter.direction = Direction.North;
            foreach (string k in new[] { "Enter", "Enter", "Up", "Enter" }) Game.Press(k);
            Game.Mark();
            Game.Press("PageDown");
            Game.Press("Shift+PageDown");
            Game.Press("Shift+PageUp");
            s = Game.Spoken().Split('\n');
            Assert.EndsWith("Exit to Green valley, visited, 1 north, 1 tile. 1 of 7", s[0]);
            Assert.EndsWith("exits, 1 thing", s[1]);
        }

        // Job 8: Shift+Home walks to the selected thing and says "Next to" a solid one; any key, a menu or a fight stops a walk.
        [Fact]
        public void AutoWalkArrivesAndStops()
        {
            Game.NewGame();
            Game.Mark();
            for (int i = 0; i < 5; i++) Game.Press("PageDown");
            Game.Press("Shift+Home");
            Game.Frames(150);
            Assert.Contains("Next to Chest, unopened", Game.Spoken());
            Game.Press("PageDown"); // a slime
            Game.Press("Shift+Home");
            Game.Mark();
            Game.Press("Space");
            Assert.EndsWith("Stopped", Game.Spoken());
            Game.Press("Shift+Home");
            Game.Mark();
            Host.Gm.OpenMainMenu();
            Game.Frames(2);
            Assert.EndsWith("Stopped, menu", Game.Spoken());
            Host.Gm.ResumePausedGame();
            Game.Press("PageDown"); // the other slime: the fight starts on the way
            Game.Press("Shift+Home");
            Game.Mark();
            Game.Frames(100);
            Assert.Contains("Stopped, combat", Game.Spoken());
        }

        // Job 12: footsteps while walking (F6 turns them off), bumps into a wall and a person in the dungeon and into
        // an obstacle on the world map, named unless F9 turned naming off; F7 lowers the volume and audio.cfg keeps it.
        [Fact]
        public void StepsBumpsAndVolume()
        {
            DungeonInstance d = Game.NewGame();
            Played();
            Hold(0x27, 30);
            Assert.Contains("step_wood_1", Played());
            Game.Press("F6");
            Hold(0x25, 20);
            Game.Press("F6");
            Assert.Equal("", Played());
            Game.Mark();
            d.playerCharacter.pos = Host.Tile(3, 2);
            Hold(0x26, 20);
            d.playerCharacter.pos = Host.Tile(2, 6);
            Hold(0x28, 20);
            Host.Gm.StartWorldMap("world", 6, 4, Direction.South);
            Game.Frames(2);
            Hold(0x27, 10);
            Game.Press("F9");
            Host.Gm.gameData.currentWorldMapTileX = 9;
            Hold(0x27, 10);
            Game.Press("F9");
            Assert.Equal("bump_wall bump_person bump_object bump_wall", string.Join(" ", Played().Split(' ').Where(c => !c.StartsWith("step"))));
            string spoken = Game.Spoken();
            Assert.Contains("Wall\n", spoken);
            Assert.Contains("Old man\n", spoken);
            Assert.Contains("Forest\nNaming what you bump into is off\nNaming what you bump into is on", spoken);
            float m = (float)Game.Sfx.GetField("master").GetValue(null);
            Game.Press("F7");
            string cfg = File.ReadAllText(Path.Combine(Game.Dir, "audio.cfg"));
            Game.Press("F8");
            Assert.EndsWith("Sound volume " + Mathf.RoundToInt(m * 100 - 10) + " percent", Game.Spoken().Split('\n')[^2]);
            Assert.Contains("master_volume=" + (m - 0.1f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), cfg);
        }

        // Rule: Consider speaks a screen text only once it has stayed the same for 0.35 s, restarts the wait when it
        // changes, says it once, and drops numbers, single characters and texts past four in one scan.
        [Fact]
        public void ConsiderSettlesAndFilters()
        {
            int C(int id, string text, float now, int soFar = 0) { return (int)Game.Call("Consider", id, text, now, soFar, "probe"); }
            Game.Start();
            Game.Mark();
            Assert.Equal(0, C(-7001, "Buy a potion", 0f));
            Assert.Equal(0, C(-7001, "Buy a potion", 0.3f));
            Assert.Equal(0, C(-7001, "Buy a stick", 0.4f));
            Assert.Equal(0, C(-7001, "Buy a stick", 0.7f));
            Assert.Equal(1, C(-7001, "Buy a stick", 0.8f));
            Assert.Equal(0, C(-7001, "Buy a stick", 1.5f));
            foreach (var (id, text, soFar) in new[] { (-7002, "12/30", 0), (-7003, "x", 0), (-7004, "Sell all", 4) })
            {
                C(id, text, 0f, soFar);
                Assert.Equal(0, C(id, text, 1f, soFar));
            }
            Assert.Equal("Buy a stick", Game.Spoken());
            Assert.Contains(Game.Since(), l => l.EndsWith("watch (not spoken, cap) probe: Sell all"));
        }

        // Rule: TidyPath keeps straight runs (a longer route with fewer turns beats a staircase), goes diagonally when allowed, and finds no route
        // through a wall; a dungeon route steps around people and never cuts the corner of an obstacle.
        [Fact]
        public void TidyPathRoutes()
        {
            List<Vector2Int> Tidy(Vector2Int a, Vector2Int b, bool diag, Func<int, int, int, int, bool> ok) { return (List<Vector2Int>)Game.Call("TidyPath", 8, 6, a, b, diag, ok); }
            Func<int, int, int, int, bool> open = (c, r, dc, dr) => true;
            Assert.Equal(Enumerable.Range(0, 6).Select(x => new Vector2Int(x, 2)), Tidy(new Vector2Int(0, 2), new Vector2Int(5, 2), false, open));
            // From (0,0) to (3,3): a staircase of 6 steps and 5 turns, or a detour by (4,0) of 8 steps and 2 turns.
            var cells = new HashSet<(int, int)> { (1, 0), (1, 1), (2, 1), (2, 2), (3, 2), (3, 3), (2, 0), (3, 0), (4, 0), (4, 1), (4, 2), (4, 3) };
            var cut = new HashSet<(int, int)> { (4, 1), (7, 4) }; // twice the middle of the steps (2,0)-(2,1) and (3,2)-(4,2)
            Assert.Equal(9, Tidy(new Vector2Int(0, 0), new Vector2Int(3, 3), false, (c, r, dc, dr) => cells.Contains((c + dc, r + dr)) && !cut.Contains((2 * c + dc, 2 * r + dr))).Count);
            Assert.Equal(4, Tidy(new Vector2Int(0, 0), new Vector2Int(3, 3), true, open).Count);
            Assert.Null(Tidy(new Vector2Int(0, 0), new Vector2Int(5, 0), false, (c, r, dc, dr) => c + dc != 3));
            DungeonInstance d = Game.NewGame();
            Assert.DoesNotContain(new Vector2Int(2, 8), (List<Vector2Int>)Game.Call("DungeonPath", 1, 8, 4, 8, false)); // the Old man's tile
            d.map.tileObstacles[5][3] = true;
            try
            {
                var p = (List<Vector2Int>)Game.Call("DungeonPath", 3, 2, 7, 6, false);
                Assert.Equal(new Vector2Int(7, 6), p[^1]);
                for (int i = 1; i < p.Count; i++)
                {
                    Assert.False(d.map.tileObstacles[p[i].x][p[i].y]);
                    Assert.False(d.map.tileObstacles[p[i].x][p[i - 1].y] || d.map.tileObstacles[p[i - 1].x][p[i].y]);
                }
            }
            finally { d.map.tileObstacles[5][3] = false; }
        }

        // Rule: LockedReason: an exit behind a failing condition says the message Confirm would show, or names the
        // condition ("Flag old key") when there is none; with the condition met it is open; an exit reached only when the
        // condition fails is closed once it holds.
        [Fact]
        public void LockedReasons()
        {
            Game.NewGame();
            object Reason(Script then, Script other)
            {
                var s = new Script { commands = { new IfCommand { conditions = { new FlagCondition { name = "old key" } }, thenBlock = then, elseBlock = other } } };
                return Game.Call("LockedReason", Game.Call("GetInfo", new DungeonMap.Hotspot { script = s }));
            }
            var exit = new Script { commands = { new StartWorldMapCommand { path = "world" } } };
            var locked = new Script { commands = { new MessageCommand { text = "The door is locked." } } };
            Assert.Equal("closed for now. Pressing Confirm says: The door is locked.", Reason(exit, locked));
            Assert.Equal("closed for now, needs a story step (Flag old key)", Reason(exit, null));
            Host.Flags.Add("old key");
            Assert.Null(Reason(exit, locked));
            Assert.Equal("closed for now, needs a story step (condition)", Reason(null, exit));
        }

        // Rule: RelNorth (fights, y grows north) and Rel (the nearby list, rows grow south) put east-west first and leave out a zero axis.
        [Theory]
        [InlineData(0, 0, "right on you", "here")]
        [InlineData(3, -2, "3 east 2 south", "3 east 2 north")]
        [InlineData(-1, 4, "1 west 4 north", "1 west 4 south")]
        [InlineData(0, 1, "1 north", "1 south")]
        public void DirectionWords(int dx, int dy, string relNorth, string rel)
        {
            Assert.Equal(relNorth, Game.Call("RelNorth", dx, dy));
            Assert.Equal(rel, Game.Call("Rel", dx, dy));
        }
    }
}
