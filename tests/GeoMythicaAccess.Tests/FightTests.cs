using System.Linq;
using GeoMythicaAccess.Example;
using UnityEngine;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class FightTests
    {
        static void SetSfx(string name, object v) { Game.Sfx.GetField(name).SetValue(null, v); }
        // A fight with the slimes standing still, so only the hero's moves change distances.
        static CombatController StillFight()
        {
            CombatController cc = Game.Fight();
            foreach (NpcInstance n in cc.npcs) n.def.walkSpeed = 0f;
            return cc;
        }

        // Job 9: T names the target (nearest when none), Y lists the enemies, the range changes are announced, the beacon
        // sounds "beacon" out of reach and "beacon_near" in reach, and B turns it off and on.
        [Fact]
        public void TargetRangeAndBeacon()
        {
            CombatController cc = StillFight();
            NavigationTests.Played(); Game.Mark();
            Game.Press("T");
            Game.Press("Y");
            Game.Frames(30);
            Assert.Contains("beacon", NavigationTests.Played().Split(' '));
            Host.Gm.dungeon.playerCharacter.pos = cc.npcs[0].pos - new Vector2(16, 0);
            Game.Frames(60);
            Assert.Contains("beacon_near", NavigationTests.Played().Split(' '));
            Game.Press("B");
            Game.Frames(30);
            Assert.Equal("", NavigationTests.Played());
            Game.Press("B");
            string s = Game.Spoken();
            Assert.Contains("Target Slime, 2 east 1 south, 2 tiles, HP 10\n2 enemies: Slime, 2 east 1 south, target; Slime, 3 east.", s);
            Assert.Contains("Slime out of range, 2 east 1 south\n", s);
            Assert.Contains("Slime in range\n", s);
            Assert.EndsWith("Target beacon off\nTarget beacon on", s);
        }

        // Job 10: Shift+Home in a fight walks to the target until in range; with "T walks" on, T starts the walk, and
        // when the target falls the walk goes on to the next enemy.
        [Fact]
        public void CombatWalkReachesAndChains()
        {
            CombatController cc = StillFight();
            CharacterInstance p = Host.Gm.dungeon.playerCharacter;
            p.pos = Host.Tile(7, 8);
            Game.Mark();
            Game.Press("Shift+Home");
            Game.Frames(60);
            Assert.Equal(new[] { "Walking to Slime", "In range" }, Game.Spoken().Split('\n').Where(l => l.StartsWith("Walking") || l == "In range"));
            p.pos = Host.Tile(7, 8);
            SetSfx("tWalkOn", true);
            try
            {
                Game.Mark();
                Game.Press("T");
                Game.Get<ActorInstance>("autoTarget").hp = 0;
                Game.Frames(90);
            }
            finally { SetSfx("tWalkOn", false); }
            string log = string.Join("\n", Game.Since());
            Assert.Contains("CWALK start (T) to Slime", log);
            Assert.Contains("CWALK chain to Slime", log);
            Assert.Contains("[target] In range", log);
        }

        // Job 11: an enemy that goes for an ally (the nearest to it) sounds the escort tone, one next to the ally the alarm,
        // with "Protect Mira"; A turns it off. With easier fights, a badly hurt ally next to a walking enemy is sent away to a safer tile.
        [Fact]
        public void ProtectAllyAndRetreat()
        {
            CombatController cc = StillFight();
            CharacterInstance[] party = Host.Gm.gameData.party;
            CharacterInstance mira = party[1];
            NpcInstance slime = cc.npcs[0];
            party[0].pos = Host.Tile(3, 2); party[2].pos = Host.Tile(3, 3);
            mira.pos = slime.pos - new Vector2(48, 0);
            NavigationTests.Played(); Game.Mark();
            Game.Frames(10);
            mira.pos = slime.pos - new Vector2(16, 0);
            Game.Frames(10);
            string played = NavigationTests.Played();
            Assert.Contains("escort escort_alarm", played);
            Game.Press("A");
            NavigationTests.Played();
            Game.Frames(30);
            Assert.DoesNotContain("escort", NavigationTests.Played());
            Game.Press("A");
            Assert.Contains("Protect Mira\n", Game.Spoken());
            slime.def.walkSpeed = 0.8f;
            mira.hp = 5;
            SetSfx("easyOn", true);
            try { Game.Mark(); Game.Frames(10); }
            finally { SetSfx("easyOn", false); }
            Assert.Contains(Game.Since(), l => l.Contains("RETREAT #") && l.Contains("Mira hp 5/26"));
            Assert.Equal(ActorInstance.CombatStates.MovingToDestination, mira.combatState);
        }

        // Job 12: the hero's hits sound "hit", a defeat "enemy_down" once, and an attack that strikes nothing "swing".
        [Fact]
        public void HitDefeatAndSwingSounds()
        {
            CombatController cc = StillFight();
            cc.npcs[0].pos = Host.Tile(11, 8);
            cc.npcs[1].pos = Host.Tile(14, 3);
            NavigationTests.Played();
            for (int i = 0; i < 3; i++) Game.Press("Enter");
            string[] hits = { "hit", "swing", "enemy_down" };
            Assert.Equal("enemy_down hit hit swing", string.Join(" ", NavigationTests.Played().Split(' ').Where(hits.Contains).OrderBy(c => c)));
        }

        // Rule: InReach: a melee target on a neighbouring tile (diagonals too) or within two tiles in a straight line is
        // in reach, farther is not unless the actor is big; a non-melee action or none reaches everything.
        [Fact]
        public void InReachRules()
        {
            var p = new CharacterInstance { def = new CharacterLibrary.Definition(), autocast = new Spell { range = Spell.Ranges.Melee }, pos = Host.Tile(5, 5) };
            bool R(int c, int r, int width = 14) { return (bool)Game.Call("InReach", p, new NpcInstance { def = new NpcLibrary.Definition { colliderWidth = width }, pos = Host.Tile(c, r) }); }
            Assert.True(R(6, 6));
            Assert.True(R(7, 5));
            Assert.False(R(7, 6));
            Assert.True(R(7, 6, 32));
            p.autocast = new Spell { range = Spell.Ranges.Ranged };
            Assert.True(R(12, 12));
            p.autocast = null;
            Assert.True(R(12, 12));
        }
    }
}
