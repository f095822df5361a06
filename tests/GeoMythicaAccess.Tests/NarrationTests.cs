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

        // Job 3: the intro's text crawl and overlay, the Old man's messages, the chest, the door's query and scene, the
        // world's name and Hill town's big query are spoken by their hooks as the game shows them.
        [Fact]
        public void HookedTextIsSpoken()
        {
            Game.Start();
            Game.Mark();
            CharacterInstance p = Game.NewGame().playerCharacter;
            Assert.EndsWith("Long ago, the valley's key was lost. You wake in an old cellar.\nDay one", Game.Spoken());
            Game.Mark();
            foreach (var (c, r, dir) in new[] { (3, 8, Direction.West), (9, 3, Direction.North), (6, 1, Direction.North) })
            {
                p.pos = Host.Tile(c, r); p.direction = dir;
                Game.Press("Enter");
                Game.Press("Enter");
            }
            Host.Gm.gameData.currentWorldMapTileX = Host.Gm.gameData.currentWorldMapTileY = 8;
            Game.Frames(2);
            Game.Press("Enter");
            Assert.Equal("Old man: Awake at last? The key to the door is in the chest.\nFound Old key.\nGo up the stairs. Yes or No. Yes selected.\n"
                + "Daylight, at last.\nGreen valley\nHill town\nHill town. Rest at the inn. Rest or Walk on. Rest selected.", Game.Spoken());
        }

        // Job 4: fleeing; a fight is told from its start to the messages after it, then defeat, the end of a long wait, world talk and places.
        [Fact]
        public void FightAndWorldAreNarrated()
        {
            Game.Fight();
            Game.Frames(35); // past the enemy count, said a second after "Combat"
            Game.Mark();
            foreach (string k in new[] { "Escape", "Down", "Down", "Enter" }) Game.Press(k);
            Game.Frames(35);
            Assert.EndsWith("Run\nFleeing", Game.Spoken());
            Assert.Equal(DungeonInstance.DungeonModes.Walk, Host.Gm.dungeon.mode);
            Game.Frames(100); // no fight starts for three seconds after fleeing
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
            Host.EnterWorld(3, 3);
            foreach (string k in new[] { "Enter", "Enter", "Enter", "Left", "Up" }) Game.Press(k);
            Assert.Matches("^Press Enter to hit\\.\nFight on\nCommand menu\\. Commands\\. Attack\nTrash Talk\\. Enemies go for you\n"
                + "Combat over\nWon 12 dollars\\.\nGio reached level 3\\.\nThe party was defeated\nYou can move now\n"
                + "Green valley\nTraveller: Hill town is to the south-east\\.\nKeep clear of the forest\\.\nOld cellar$", Game.Spoken());
        }

        // Job 5: the visible text of a menu that Describe does not know (the bank) is read once it settles; a described
        // menu's screen text is not read again.
        [Fact]
        public void UnknownMenuScreenTextIsRead()
        {
            DungeonInstance d = Game.NewGame();
            Game.Press("Escape");
            var label = new GameObject("Hint").AddComponent<Text>();
            label.text = "Pick a card";
            label.canvas = new GameObject("Canvas").AddComponent<Canvas>();
            label.rectTransform.rect = new Rect { width = 100, height = 20 };
            Game.Mark();
            Game.Frames(20);
            Object.Destroy(label.gameObject);
            Object.Destroy(label.canvas.gameObject);
            Game.Press("Escape");
            Assert.Equal(string.Empty, Game.Spoken());
            d.playerCharacter.pos = Host.Tile(1, 6);
            Game.Press("Enter");
            Game.Frames(20);
            Game.Press("Escape");
            Assert.Equal("Bank. You carry 25 USD; nothing is saved here yet.", Game.Spoken());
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
