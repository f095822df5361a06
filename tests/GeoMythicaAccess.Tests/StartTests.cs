using System.IO;
using GeoMythicaAccess.Example;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class StartTests
    {
        // Job 1: created the way BepInEx creates it, the plug-in says it is loaded, patches the game and loads its sounds.
        [Fact]
        public void LoadsSpeaksAndPatches()
        {
            Game.Start();
            string log = string.Join("\n", Game.Log());
            Assert.Contains("SPOKEN rc=0 (queued) [startup] Geo Mythica Access loaded", log);
            Assert.Contains("patched GameMaster.StartDungeon", log);
            Assert.Contains("SFX loaded 23 clips, 0 failed", log);
            Assert.True(File.Exists(Path.Combine(Game.Dir, "audio.cfg")));
        }

        // Safe mode: with disable.txt a plug-in starts without patches or sounds; watcher_on.txt is noted.
        [Fact]
        public void DisableTxtStartsInSafeMode()
        {
            Game.Start();
            string disable = Path.Combine(Game.Dir, "disable.txt"), watcher = Path.Combine(Game.Dir, "watcher_on.txt");
            File.WriteAllText(disable, string.Empty);
            File.WriteAllText(watcher, string.Empty);
            string logPath = Path.Combine(Game.Dir, "GeoMythicaAccess.log"), before = File.ReadAllText(logPath);
            try
            {
                var second = new UnityEngine.GameObject("Safe").AddComponent<Plugin>();
                UnityEngine.Object.Destroy(second);
                string log = string.Join("\n", Game.Log());
                Assert.Contains("disable.txt present: game text patches OFF (safe mode)", log);
                Assert.Contains("watcher_on.txt present: screen text watcher always on", log);
                Assert.Contains("Geo Mythica Access loaded", log);
                Assert.DoesNotContain("patched ", log);
                Assert.DoesNotContain("SFX loaded", log);
            }
            finally
            {
                File.Delete(disable);
                File.Delete(watcher);
                // A start begins its log anew; the run's earlier log is put back in front for the other tests.
                File.WriteAllText(logPath, before + File.ReadAllText(logPath));
                Game.Set("I", Host.Plugin);
                Game.Set("safeMode", false);
            }
        }
    }
}
