/*
 * These xUnit tests drive the running game by pressing keys through Game and Host, then check the
 * spoken text, the log since Game.Mark, and the game's own values. Private static fields and
 * methods on Game.Sfx are reached through reflection, so the tests can read tuning factors and
 * call SaveCfg and LoadCfg. Every test starts its own game, and each one turns its toggles back
 * off or restores audio.cfg, so later tests see the default state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using GeoMythicaAccess.Example;
using UnityEngine;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Reaches static members of any visibility, so private tuning fields and the save and load
        /// methods can be found by name.
        /// </summary>
        const BindingFlags S = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// A missing field name makes GetField return null, which fails here. A field that is not a
        /// float fails the cast.
        /// </summary>
        static float F(string name) { return (float)Game.Sfx.GetField(name, S).GetValue(null); }

        // Job 13: E turns easier fights on; the game's own speed, damage, attack gap and Trash Talk length are scaled, and off again they are not.
        [Fact]
        public void EasierFightsScaleTheGameValues()
        {
            DungeonInstance d = Game.NewGame();
            NpcInstance slime = d.monsterGroupInstances[0].npcs[0];
            CharacterInstance gio = Host.Gm.gameData.party[0];
            // The first press must report "on", so the setting starts off. The second press
            // switches it off again and checks that the values go back to the unscaled ones.
            foreach (bool on in new[] { true, false })
            {
                Game.Mark();
                Game.Press("E");
                Assert.Contains("Easier fights " + (on ? "on" : "off"), Game.Spoken());
                // Unscaled, the move speed is 0.8 and the attack gap is 1.5. The last argument
                // compares to 3 decimal places.
                Assert.Equal(0.8f * (on ? F("easySpeed") : 1f), slime.GetMoveSpeed(), 3);
                Assert.Equal(1.5f * (on ? F("easyAttack") : 1f), slime.GetAttackInterval(), 3);
                // Trash Talk lasts 3 ticks unscaled, so a factor of 2.0 gives RoundToInt(6) = 6
                // ticks.
                Assert.Equal(Mathf.RoundToInt(3 * (on ? F("easyTaunt") : 1f)), SpellLibrary.Lib["TrashTalk"].GetBuff(gio).tickCount);
                // The damage taken is measured as the hp drop, and hp is restored afterwards so
                // the second pass starts from the same value.
                int hp = gio.hp;
                gio.TakeDamage(10);
                Assert.Equal(Mathf.RoundToInt(10 * (on ? F("easyDamage") : 1f)), hp - gio.hp);
                gio.hp = hp;
            }
        }

        // Job 14: F1 opens the settings over a paused game, Up wraps, Right and Enter change and save, game input and menu keys
        // are blocked, Escape closes and resumes.
        [Fact]
        public void SettingsMenuPausesChangesSavesAndCloses()
        {
            Game.NewGame();
            Host.Gm.OpenMainMenu();
            var menu = (MainMenu)Host.Gm.mainMenu;
            // Two frames pass before the mark, so the speech from opening the main menu falls
            // outside the checked span.
            Game.Frames(2);
            Game.Mark();
            Game.Press("F1");
            Assert.Contains("Mod settings. Easier fights, off, 1 of 23", Game.Spoken());
            Assert.Equal(0f, Time.timeScale);
            // Up from the first of the 23 items wraps to the last one.
            Game.Press("Up");
            Assert.EndsWith("Easier fights, Trash Talk length times, 2.0, 23 of 23", Game.Spoken());
            Game.Press("Down");
            Game.Press("Right");
            Assert.EndsWith("Easier fights, on", Game.Spoken());
            Assert.Contains("easier_fights=on", File.ReadAllText(Path.Combine(Game.Dir, "audio.cfg")));
            // Holds key code 0x0D. The game sees Confirm as held, yet GetButtonDown stays false,
            // so the press does not reach the game. The setting flips back to off only after the
            // key is released and three frames have run.
            Host.Hold(0x0D, true);
            Game.Frames(1);
            Assert.Contains("Confirm", Host.Player.buttonsDown);
            Assert.False(Host.Player.GetButtonDown("Confirm"));
            Host.Hold(0x0D, false);
            Game.Frames(3);
            Assert.EndsWith("Easier fights, off", Game.Spoken());
            Assert.Contains("easier_fights=off", File.ReadAllText(Path.Combine(Game.Dir, "audio.cfg")));
            // Calling the handler directly still moves the main menu to ITEMS, which shows its
            // state is intact under the closed settings.
            menu.OnDownKey();
            Assert.Equal(MainMenu.Selections.ITEMS, menu.mainSelection);
            Game.Press("Escape");
            Assert.EndsWith("Settings closed", Game.Spoken());
            Assert.Equal(1f, Time.timeScale);
            Assert.Same(menu, Host.Gm.mainMenu);
            // Closes the main menu opened at the start of the test.
            Host.Gm.ResumePausedGame();
        }

        // Rule: audio.cfg keeps every setting the F1 menu changes across a save and a load.
        [Fact]
        public void ConfigKeepsEverySettingsMenuValue()
        {
            Game.Start();
            // The item list is built lazily, so it may not exist yet.
            if (Game.Get<IList>("setItems") == null) Game.Call("BuildSetItems");
            var items = Game.Get<IList>("setItems").Cast<object>().ToList();
            // Each item carries public get and change fields. They are read through reflection and
            // called as Func<string> and Action<int>.
            Func<object, string> get = it => ((Func<string>)it.GetType().GetField("get").GetValue(it))();
            Action<object, int> change = (it, d) => ((Action<int>)it.GetType().GetField("change").GetValue(it))(d);
            // Every static bool and float is snapshotted, so the test can reset them before
            // loading and can restore them afterwards.
            var saved = Game.Sfx.GetFields(S).Where(f => f.FieldType == typeof(bool) || f.FieldType == typeof(float)).ToDictionary(f => f, f => f.GetValue(null));
            try
            {
                foreach (object it in items) change(it, 1);
                string[] changed = items.Select(get).ToArray();
                Game.Sfx.GetMethod("SaveCfg", S).Invoke(null, null);
                // Values are reset to the snapshot before LoadCfg, so any match must come from
                // audio.cfg and not from memory.
                foreach (var kv in saved) kv.Key.SetValue(null, kv.Value);
                Game.Sfx.GetMethod("LoadCfg", S).Invoke(null, null);
                Assert.Equal(changed, items.Select(get).ToArray());
            }
            finally
            {
                // Saving the restored values keeps the changed settings from carrying into other
                // tests.
                foreach (var kv in saved) kv.Key.SetValue(null, kv.Value);
                Game.Sfx.GetMethod("SaveCfg", S).Invoke(null, null);
            }
        }

        // Join: the hotkeys the plug-in handles reach HandleHot when pressed; a toggle is pressed again (or undone) after.
        [Theory]
        [InlineData("G", "Gio", null)]
        [InlineData("Q", "Leave the cellar", null)]
        [InlineData("R", "", null)]
        [InlineData("T", "Not in a fight", null)]
        [InlineData("Y", "Not in a fight", null)]
        [InlineData("B", "Target beacon", "B")]
        [InlineData("A", "Protect ally warning", "A")]
        [InlineData("E", "Easier fights", "E")]
        [InlineData("1", "Gio", null)]
        [InlineData("2", "Mira", null)]
        [InlineData("3", "Tobb", null)]
        [InlineData("F6", "Footsteps", "F6")]
        [InlineData("F7", "Sound volume", "F8")]
        [InlineData("F8", "Sound volume", "F7")]
        [InlineData("F9", "Naming what you bump into", "F9")]
        public void HotkeysReachTheirHandler(string key, string said, string undo)
        {
            Game.NewGame();
            Game.Mark();
            Game.Press(key);
            string log = string.Join("\n", Game.Since());
            // R speaks no fixed text, so it is recognised by the "[repeat] " marker in the log.
            if (key == "R") Assert.Contains("[repeat] ", log);
            else Assert.Contains(said, Game.Spoken());
            // Toggles are pressed again to switch them off. F7 and F8 undo each other.
            if (undo != null) Game.Press(undo);
        }
    }
}
