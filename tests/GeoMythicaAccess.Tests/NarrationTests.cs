using GeoMythicaAccess.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class NarrationTests
    {
        // A menu the plug-in has no description for: its screen text is read instead.
        internal class OddMenu : MenuModel
        {
            public override void OnUpKey() { }
            public override void OnDownKey() { }
            public override void OnLeftKey() { }
            public override void OnRightKey() { }
            public override void OnConfirm() { }
            public override void OnCancel() { }
        }

        // Job 2: a menu is read with its title on opening and its new selection after each key.
        [Fact]
        public void MenusAreReadOnOpeningAndAfterKeys()
        {
            Game.NewGame();
            Game.Mark();
            Game.Press("Escape");
            Game.Press("Down");
            Game.Press("Escape");
            Host.Gm.StartTitleScreen();
            Game.Frames(2);
            Game.Press("Down");
            Assert.Equal("Main menu. Money $25.00, 3 GEM. items\nskills\nTitle screen. new game\nload game", Game.Spoken());
        }

        // Job 3: queries, big queries, text crawls, messages, chests, overlays, scenes and area names are spoken by their hooks.
        [Fact]
        public void HookedTextIsSpoken()
        {
            DungeonInstance d = Game.NewGame();
            Game.Mark();
            Host.Gm.ShowQuery(null, null, "Save now", "Yes", "No", false, null);
            Game.Frames(2);
            Host.Gm.queryMenu = null;
            Host.Gm.ShowBigQuery(null, null, "A fork", "Which way", "Left", "Right", true, null);
            Game.Frames(2);
            Host.Gm.queryMenu = null;
            Host.Gm.mainMenu = new TextCrawlMenu(new[] { "Long ago", "a key was lost." }, null);
            Game.Frames(2);
            Host.Gm.mainMenu = null;
            new MessageCommand { text = "Hello." }.Start(d, d);
            d.OpenChest(d.chestInstances[0]);
            new ShowTextOverlayCommand { text = "Day one" }.Start(d, d);
            new ShowSceneCommand { text = "Dawn breaks" }.Start(d, d);
            Host.Gm.StartWorldMap("world", 2, 3, Direction.South);
            Game.Frames(2);
            Assert.Equal("Save now. Yes or No. No selected.\nA fork. Which way. Left or Right. Left selected.\nLong ago a key was lost.\n"
                + "Hello.\nFound Old key.\nDay one\nDawn breaks\nGreen valley", Game.Spoken());
        }

        // Job 4: a fight is told from its start to the messages after it, then defeat, the end of a long wait, world talk and places.
        [Fact]
        public void FightAndWorldAreNarrated()
        {
            Game.Mark();
            Game.Fight();
            DungeonInstance d = Host.Gm.dungeon;
            Game.Frames(35);
            Assert.Matches("(?s)\nCombat\n.*2 enemies", Game.Spoken());
            Game.Mark();
            Host.Gm.ui.tutorialMessageMenuText.text = "Press Enter to hit.";
            Host.Gm.ui.tutorialMessageMenu.activeSelf = true;
            Game.Frames(2);
            foreach (string k in new[] { "Enter", "Escape", "Down", "Escape" }) Game.Press(k);
            Game.Frames(60);
            for (int i = 0; i < 6; i++) Game.Press("Enter");
            d.mode = DungeonInstance.DungeonModes.GameOver;
            Game.Frames(2);
            d.mode = DungeonInstance.DungeonModes.Walk;
            Host.Gm.fader.faded = true;
            Game.Frames(190);
            Host.Gm.fader.faded = false;
            Game.Frames(2);
            Host.Gm.StartWorldMap("world", 2, 3, Direction.South);
            Host.Gm.worldMap.npcInstances.Add(new WorldMapInstance.NpcInstance { tile = new Vector2Int(3, 3), messageBlocks = { new[] { "Hello there.", "Hill town is east." } } });
            foreach (string k in new[] { "Enter", "Enter", "Enter", "Up" }) Game.Press(k);
            Assert.Matches("^Press Enter to hit\\.\nFight on\nCommand menu\\. Commands\\. Attack\nTrash Talk\\. Enemies go for you\n"
                + "Combat over\nWon 12 dollars\\.\nGio reached level 3\\.\nThe party was defeated\nYou can move now\n"
                + "Green valley\nHello there\\.\nHill town is east\\.\nOld cellar$", Game.Spoken());
        }

        // Job 5: the visible text of a menu that Describe does not know is read once it settles; a described
        // menu's screen text is not read again.
        [Fact]
        public void UnknownMenuScreenTextIsRead()
        {
            Game.NewGame();
            Game.Press("Escape");
            var label = new GameObject("Hint").AddComponent<Text>();
            label.text = "Pick a card";
            label.canvas = new GameObject("Canvas").AddComponent<Canvas>();
            label.rectTransform.rect = new Rect { width = 100, height = 20 };
            Game.Mark();
            Game.Frames(20);
            Assert.Equal(string.Empty, Game.Spoken());
            Host.Gm.mainMenu = new OddMenu();
            Game.Frames(20);
            Host.Gm.mainMenu = null;
            Object.Destroy(label.gameObject);
            Object.Destroy(label.canvas.gameObject);
            Assert.Equal("Pick a card", Game.Spoken());
        }

        const string Quests = "Leave the cellar. Find a way out of the old cellar. Visit Hill town. Someone waits for you in Hill town.";

        // Job 6: the info keys read place, money, party, quests, the last speech and the help.
        [Fact]
        public void InfoKeysSpeak()
        {
            Game.NewGame();
            Game.Mark();
            foreach (string k in new[] { "C", "M", "Shift+M", "P", "G", "1", "3", "Q", "R", "H" }) Game.Press(k);
            Assert.Equal("x 4, y 5, facing south\nOld cellar\nMoney $25.00, 3 GEM\nOld cellar, x 4, y 5, facing south\n"
                + "Gio, level 2, HP 30 of 30, MP 5 of 8. Mira, level 2, HP 26 of 26, MP 5 of 8. Tobb, level 2, HP 22 of 22, MP 5 of 8\n"
                + "Gio, level 2, HP 30 of 30, MP 5 of 8\nTobb, level 2, HP 22 of 22, MP 5 of 8\n" + Quests + "\n" + Quests + "\n" + Plugin.HelpText, Game.Spoken());
        }
    }
}
