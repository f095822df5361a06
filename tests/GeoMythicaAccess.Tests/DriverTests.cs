using System.IO;
using System.Linq;
using GeoMythicaAccess.Example;
using UnityEngine;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class DriverTests
    {

        // Runs the lines through the plug-in's test driver and gives its log; autotest.done.txt is removed after.
        static string Drive(params string[] lines)
        {
            File.WriteAllLines(Game.PathOf("autotest.txt"), lines);
            Game.Set("driverDone", false);
            Game.Set("driverIdx", 0);
            Game.Set("driverWait", 0f);
            Game.Call("LoadDriver");
            Game.Mark();
            Game.Frames(lines.Length + 5);
            bool renamed = !File.Exists(Game.PathOf("autotest.txt")) && File.Exists(Game.PathOf("autotest.done.txt"));
            File.Delete(Game.PathOf("autotest.txt"));
            File.Delete(Game.PathOf("autotest.done.txt"));
            Assert.True(renamed);
            return string.Join("\n", Game.Since());
        }

        // Job 16: autotest.txt drives the game through the plug-in, each command logged, and is renamed when done.
        [Fact]
        public void DriverRunsTheScript()
        {
            Game.Fight();
            string log = Drive("pos", "party", "hotkey 48", "easy on", "npcspeed", "trashtalk", "easy off", "postcombat");
            Assert.Contains("TEST DRIVER> pos", log);
            Assert.Contains("[hotkey] Old cellar, x 10, y 8", log);
            Assert.Contains("[hotkey] Gio", log);
            Assert.Contains("TEST DRIVER: hotkey 0x48", log);
            Assert.Contains("[help] ", log);
            Assert.Contains("TEST DRIVER npcspeed 0 Slime: def.walkSpeed 0.8, GetMoveSpeed 0.48", log);
            Assert.Contains("TEST DRIVER trashtalk: buff TrashTalk applied, tickCount 6, framesPerTick 30 (easy True)", log);
            Assert.Contains("TEST DRIVER: easy False", log);
            Assert.Contains("SPOKEN rc=0 (queued) [dialogue:postcombat] Test: Gio reached level 2!", log);
            Assert.Contains("TEST DRIVER: finished", log);
        }

        // Rule: an unknown command and a command that fails are logged, and the script goes on.
        [Fact]
        public void DriverLogsErrorsAndGoesOn()
        {
            Game.Start();
            string log = Drive("bogus", "wait x", "log still here");
            Assert.Contains("TEST DRIVER: unknown command bogus", log);
            Assert.Contains("TEST DRIVER ERROR wait: System.FormatException", log);
            Assert.Contains("TEST DRIVER note: still here", log);
        }

        // Job 17: controllers, the keys held, the Enter binding EnsureBindings added, joystick noise and moves go to the log.
        [Fact]
        public void DiagnosticsLogControllersKeysBindingsNoiseAndMoves()
        {
            Game.NewGame();
            Assert.Contains(Game.Log(), l => l.Contains("BINDINGS: Return was missing for action 3, added=True"));
            var pad = new Rewired.Joystick { name = "Pad", axes = new[] { 0f, 0.6f } };
            Game.Mark();
            Rewired.ReInput.controllers.Joysticks.Add(pad);
            Game.Frames(20);
            Rewired.ReInput.controllers.Joysticks.Remove(pad);
            Game.Press("Right");
            string log = string.Join("\n", Game.Since());
            Assert.Contains("Rewired: joysticks=1", log);
            Assert.Contains("Rewired joystick id 0 'Pad'", log);
            Assert.Contains("JOYSTICK activity: 'Pad' axis 1 = 0.60", log);
            Assert.Contains("KEYS down: (other key)", log);
            Assert.Contains("MOVE tile x 5 y 5 facing East", log);
        }

        // Join: the first frames at the title screen do not say "Stopped" (no walk is running at the start).
        [Fact]
        public void TitleScreenStartsWithoutStopped()
        {
            Game.Start();
            string[] first = Game.Log().TakeWhile(l => !l.Contains("BINDINGS: arrows move")).ToArray();
            Assert.Contains(first, l => l.Contains("[menu] Title screen"));
            Assert.DoesNotContain(first, l => l.Contains("Stopped"));
        }

        // Join: with skill speech on, Trash Talk used from the combat command menu is named; off, it is not.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SkillSpeechNamesTheSkillUsed(bool on)
        {
            Game.Fight();
            Game.Sfx.GetField("speakSkills").SetValue(null, on);
            try
            {
                Game.Mark();
                Game.Press("Escape");
                Game.Press("Down");
                Game.Press("Enter");
                Assert.Equal(on, Game.Since().Any(l => l.EndsWith("[skill] Trash Talk")));
            }
            finally { Game.Sfx.GetField("speakSkills").SetValue(null, true); }
        }
    }
}
