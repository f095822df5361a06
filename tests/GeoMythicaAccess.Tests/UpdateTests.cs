using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GeoMythicaAccess.Example;
using UnityEngine;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class UpdateTests : IDisposable
    {

        // Runs frames, with real time between them for the helper process, until the condition holds (20 s at most).
        static bool Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < 20) { Game.Frames(10); Thread.Sleep(50); }
            return done();
        }

        // The real check: version.txt served through update.ini, the helper started after 3 s, the answer read at the title screen.
        static void Check(string version)
        {
            Game.Start();
            File.WriteAllText(Game.PathOf("version.txt"), "mod=geomythica\nversion=" + version + "\ndownload=https://example.invalid/geomythica.zip\nsha256="
                + new string('a', 64) + "\nchangelog=Faster beacon\n");
            Game.Set("updPhase", 0);
            Game.Call("UpdInit");
            Host.Gm.StartTitleScreen();
            Game.Mark();
        }

        // The update question without the helper: an offer at the title screen, as the check leaves it.
        static void Offer()
        {
            Game.Start();
            Host.Gm.StartTitleScreen();
            Game.Frames(15);
            Game.Set("updOffer", new Dictionary<string, string> { { "version", "9.9.9" } });
            Game.Set("updPhase", 3);
        }

        public void Dispose()
        {
            Game.Set("updPhase", 9);
            Game.Frames(15);
            Application.quitRequested = false;
            foreach (string f in new[] { "version.txt", "update_check.txt", "update_log.txt", "update_installed.flag", "update_changelog.txt", "updater_args.txt" })
                File.Delete(Game.PathOf(f));
            if (Directory.Exists(Game.PathOf("Update Temp"))) Directory.Delete(Game.PathOf("Update Temp"), true);
        }

        // Job 15: a newer version is offered at the title screen; arrows switch, N skips; Enter takes it: the updater runs,
        // the game quits 4 s later, and the next start says what was installed.
        [Fact]
        public void OffersInstallsAndAnnounces()
        {
            Check("9.9.9");
            Assert.True(Until(() => Game.Spoken().Contains("Update available, version 9.9.9. Install now?")));
            Game.Press("Right");
            Assert.EndsWith("No, 2 of 2", Game.Spoken());
            Game.Press("N");
            Assert.Contains("Update skipped", Game.Spoken());
            Check("9.9.9");
            Assert.True(Until(() => Game.Spoken().Contains("Install now?")));
            Game.Press("Enter");
            Assert.Contains("Updating to version 9.9.9", Game.Spoken());
            Game.Frames(110);
            Assert.False(Application.quitRequested);
            Game.Frames(15);
            Assert.True(Application.quitRequested);
            Application.quitRequested = false;
            Assert.True(Until(() => File.Exists(Game.PathOf("update_installed.flag"))));
            Game.Call("UpdInit");
            Game.Set("updPhase", 9);
            Assert.Contains("Update installed, version 9.9.9. What's new: Faster beacon.", Game.Spoken());
        }

        // Rule: a version that is not newer is not offered.
        [Fact]
        public void UpToDateStaysSilent()
        {
            Check("0.1.0");
            Assert.True(Until(() => Game.Since().Any(l => l.Contains("UPDATE up to date"))));
            Assert.DoesNotContain("Update", Game.Spoken());
        }

        // Rule: the answer keys. Arrows toggle, Enter, Space and Z confirm the current choice, Y says yes (the updater cannot
        // start from this offer, which has no download), N and Escape say no.
        [Theory]
        [InlineData("Right Enter", "Update skipped")]
        [InlineData("Up Space", "Update skipped")]
        [InlineData("Down Z", "Update skipped")]
        [InlineData("Left Left Enter", "Could not start the updater")]
        [InlineData("Y", "Could not start the updater")]
        [InlineData("N", "Update skipped")]
        [InlineData("Escape", "Update skipped")]
        public void AnswerKeys(string keys, string said)
        {
            Offer();
            Game.Frames(1);
            Game.Mark();
            foreach (string k in keys.Split(' ')) Game.Press(k);
            Assert.Contains(said, Game.Spoken());
            Assert.Equal(9, Game.Get<int>("updPhase"));
        }

        // Rule: a key already held when the question begins does not answer it; a fresh press does.
        [Fact]
        public void KeyHeldBeforeAskingDoesNotAnswer()
        {
            Offer();
            Host.Hold('N', true);
            Game.Frames(3);
            Host.Hold('N', false);
            Game.Frames(3);
            Assert.Equal(4, Game.Get<int>("updPhase"));
            Game.Mark();
            Game.Press("N");
            Assert.Contains("Update skipped", Game.Spoken());
        }
    }
}
