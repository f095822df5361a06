using System.IO;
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
    }
}
