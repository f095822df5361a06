// The plug-in as the example joins it, shared by every test: its state is static and its Harmony patches are global,
// as in the game, so there is one plug-in per run and the tests run one at a time.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GeoMythicaAccess.Example;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GeoMythicaAccess.Tests
{
    public static class Game
    {
        public static readonly string Dir = AppContext.BaseDirectory;
        const BindingFlags All = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static bool started;
        static int mark;

        // Files a former run may have left in the plug-in folder are removed before the plug-in starts.
        public static void Start()
        {
            if (started) return;
            started = true;
            foreach (string f in new[] { "audio.cfg", "version.txt", "autotest.txt", "autotest.done.txt", "autotest_update.txt", "disable.txt", "watcher_on.txt", "update_installed.flag", "update_check.txt", "update_changelog.txt" })
                File.Delete(Path.Combine(Dir, f));
            Host.Start();
            Host.Frames(15);
        }

        // A new game from the title screen, its intro closed: the party stands in the cellar.
        public static DungeonInstance NewGame()
        {
            Start();
            Host.Flags.Clear();
            CloseTutorial();
            Host.Gm.StartTitleScreen();
            Host.Frames(2);
            Press("Enter");
            Press("Enter");
            Press("Enter");
            Host.Frames(3);
            return Host.Gm.dungeon;
        }

        // A new game with the hero next to the slimes, the fight on and its tutorial closed.
        public static CombatController Fight()
        {
            DungeonInstance d = NewGame();
            d.playerCharacter.pos = Host.Tile(10, 8);
            Host.Frames(2);
            CloseTutorial();
            Host.Frames(2);
            return d.combatController;
        }

        // The tutorial panel, shown at the run's first fight, closed as Enter closes it.
        static void CloseTutorial() { Host.Gm.ui.tutorialMessageMenu.activeSelf = false; Host.Gm.ui.tutorialMessageMenuText.text = string.Empty; }

        // A file in the plug-in folder.
        public static string PathOf(string name) { return Path.Combine(Dir, name); }

        public static void Press(string keys) { Host.Press(keys); }
        public static void Frames(int n) { Host.Frames(n); }

        // The plug-in's log from the last Mark on; a log started anew reads from its start.
        public static void Mark() { mark = Log().Length; }
        public static string[] Log()
        {
            using (var r = new StreamReader(new FileStream(Path.Combine(Dir, "GeoMythicaAccess.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return r.ReadToEnd().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
        public static string[] Since() { string[] l = Log(); return l.Length < mark ? l : l.Skip(mark).ToArray(); }
        // What was spoken since the last Mark, a line each.
        public static string Spoken() { return string.Join("\n", Since().Where(x => x.Contains(" SPOKEN ")).Select(x => x.Substring(x.IndexOf("] ") + 2))); }

        // The plug-in's own members, for state that only its start or the game would set.
        public static T Get<T>(string name) { return (T)typeof(Plugin).GetField(name, All).GetValue(Host.Plugin); }
        public static void Set(string name, object value) { typeof(Plugin).GetField(name, All).SetValue(Host.Plugin, value); }
        public static object Call(string name, params object[] args) { return typeof(Plugin).GetMethod(name, All).Invoke(Host.Plugin, args); }
        public static Type Sfx { get { return typeof(Plugin).GetNestedType("Sfx", All); } }
    }
}
