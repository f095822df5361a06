/*
 * Drives the plug-in's private helpers by name through Game.Call and checks the strings and values
 * they return. The menu tests build real game menus, move them with the menus' own key handlers,
 * and compare what Describe reads at each point. Parser tests feed edge cases to tile naming,
 * surface guessing, key=value reading, version comparing and argument quoting. The WAV test writes
 * hand-built byte files and calls LoadWav by reflection on Game.Sfx. Every scratch file goes in
 * Game.Dir and is deleted in a finally block, and the one save slot the tests fill is set back to
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GeoMythicaAccess.Example;
using UnityEngine;
using Xunit;

namespace GeoMythicaAccess.Tests
{
    public class TextRuleTests
    {
        /// <summary>
        /// With opening true the menu's title comes first ("Items. Currencies tab"). With false
        /// only the current line is read. Null means Describe does not handle that menu kind.
        /// </summary>
        static string D(MenuModel m, bool opening) { return (string)Game.Call("Describe", m, opening); }

        // Describe: item tabs clamp, an item reads with its type, and picking up compares the scrolled index; shop tabs, prices and totals.
        [Fact]
        public void DescribesItemsAndShop()
        {
            Game.NewGame();
            // Eight Stick stacks of 1 to 8 come after the new game's Potion, so the shop below
            // counts 1+2+...+8 = 36 Sticks.
            for (int i = 1; i <= 8; i++) Host.Gm.gameData.inventory.Add(new GameData.InventorySlot { name = "Stick", quantity = i });
            // Selection 7 is past the last tab, and Describe reads it as Currencies.
            var im = new ItemMenu(Host.Gm, null) { topMenuSelection = 7 };
            Assert.Equal("Items. Currencies tab", D(im, true));
            // Tab 0 is items, and Confirm enters its list on the first entry, the Potion.
            im.topMenuSelection = 0; im.OnConfirm();
            Assert.Equal("Potion, quantity 3, consumable. Restores 20 HP.", D(im, false));
            // Eight downs from the Potion reach the last Stick stack, the one of 8; the Up below
            // lands on the stack of 7.
            for (int i = 0; i < 8; i++) im.OnDownKey();
            im.OnConfirm();
            Assert.Equal("Picked up Stick. Move to another item and confirm to swap, or confirm again to use. A sturdy stick.", D(im, false));
            im.OnUpKey();
            Assert.Equal("Swap with Stick, quantity 7", D(im, false));

            // A menu over the library shop keyed "shop".
            var sm = new ShopMenu(Host.Gm, null, ShopLibrary.Lib["shop"]);
            Assert.Equal("Shop. Buy", D(sm, true));
            sm.OnConfirm(); sm.OnDownKey();
            // "you have 36" is the sum of the eight Stick stacks added above.
            Assert.Equal("Stick, price $8.00, you have 36. A sturdy stick.", D(sm, false));
            // Confirm on the Stick starts a count, and each Up adds one: 1 becomes 3, and 3 ×
            // $8.00 gives the $24.00 total.
            sm.OnConfirm(); sm.OnUpKey(); sm.OnUpKey();
            Assert.Equal("Buy 3 Stick, total $24.00", D(sm, false));
            // A fresh menu, since the one above is still inside the buy count.
            sm = new ShopMenu(Host.Gm, null, ShopLibrary.Lib["shop"]);
            sm.OnRightKey();
            Assert.Equal("Sell", D(sm, false));
            sm.OnConfirm();
            Assert.Equal("Potion, sells for $2.50, you have 3. Restores 20 HP.", D(sm, false));
        }

        // Describe: queries and slot lists give the title on opening only; save slots count the scroll and read play time and level.
        [Fact]
        public void DescribesQueriesAndSaveSlots()
        {
            Game.NewGame();
            // Title "Quit" with the choices Yes and No; opening reads the title and the first
            // choice.
            var q = new QueryMenu(null, null, "Quit", "Yes", "No", true, null);
            Assert.Equal("Quit. Yes", D(q, true));
            q.OnDownKey();
            Assert.Equal("No", D(q, false));
            // Title and question are both read before the current choice, here Right.
            Assert.Equal("A fork. Which way. Right", D(new BigQueryMenu(null, null, "A fork", "Which way", "Left", "Right", false, null), true));
            Assert.Equal("Ridiculously easy. You can't die at all.", D(new DifficultyMenu(null) { selection = 2 }, false));
            // 26.5 hours reads as "26 hours 30 minutes". The level comes from the copied first
            // party member.
            var saved = new GameData { currentLocationName = "Old cellar", playTime = TimeSpan.FromHours(26.5) };
            saved.party[0] = Host.Gm.gameData.party[0];
            // Index 5 is slot 6, since slots are numbered from 1. The finally block empties it
            // again so other tests see no save.
            SaveLoadManager.saveGame[5] = saved;
            try
            {
                var sg = new SaveGameMenu(Host.Gm, null);
                Assert.Equal("Save game. slot 1, empty", D(sg, true));
                // Five downs from slot 1 reach slot 6.
                for (int i = 0; i < 5; i++) sg.OnDownKey();
                Assert.Equal("slot 6, Old cellar, play time 26 hours 30 minutes, level 2", D(sg, false));
                var lg = new LoadGameMenu(Host.Gm, null);
                // Right turns the mode to delete before the opening line is read.
                lg.OnRightKey();
                Assert.Equal("Load game. Mode delete. Left and right change mode, confirm to pick slots", D(lg, true));
                lg.OnConfirm();
                // Marked as deleted after slot picking began, slot 6 then reads as empty.
                saved.deleted = true;
                for (int i = 0; i < 5; i++) lg.OnDownKey();
                Assert.Equal("delete, slot 6, empty", D(lg, false));
            }
            finally { SaveLoadManager.saveGame[5] = null; }
        }

        // Describe: equip tabs, slots and choices; skills tabs, hotkeys and moving; quests with the viewed one's text;
        // party choice, new skill, system menu; a text crawl says nothing and an unknown menu is left to the fallback.
        [Fact]
        public void DescribesEquipSkillsQuestsAndOthers()
        {
            Game.NewGame();
            CharacterInstance gio = Host.Gm.gameData.party[0];
            Host.Gm.gameData.inventory.Add(new GameData.InventorySlot { name = "Stick", quantity = 1 });
            var em = new EquipMenu(Host.Gm, null, gio);
            Assert.Equal("Equip Gio. Equip tab", D(em, true));
            em.OnConfirm();
            Assert.Equal("Weapon: empty", D(em, false));
            // Confirm on the weapon slot opens its choices, and Down moves to the Stick.
            em.OnConfirm(); em.OnDownKey();
            Assert.Equal("Weapon, choose: Stick, quantity 1. A sturdy stick.", D(em, false));
            em.OnConfirm();
            Assert.Equal("Weapon: Stick. A sturdy stick.", D(em, false));

            var sk = new SkillsMenu(null, gio);
            Assert.Equal("Skills Gio. Skills tab", D(sk, true));
            sk.OnConfirm();
            Assert.Equal("TrashTalk. Enemies go for you.", D(sk, false));
            // A second Confirm on the same skill picks it up to move.
            sk.OnConfirm();
            Assert.Equal("Picked a skill to move. TrashTalk. Enemies go for you.", D(sk, false));
            // A fresh menu: Right goes to the hotkeys tab, Confirm enters it and Down reaches slot
            // 2.
            sk = new SkillsMenu(null, gio);
            sk.OnRightKey(); sk.OnConfirm(); sk.OnDownKey();
            Assert.Equal("Hotkey slot 2", D(sk, false));

            var qm = new QuestsMenu(Host.Gm, null);
            Assert.Equal("Quests. Leave the cellar", D(qm, true));
            // Down then Confirm opens the second quest, whose text is read after its name.
            qm.OnDownKey(); qm.OnConfirm();
            Assert.Equal("Visit Hill town. Someone waits for you in Hill town.", D(qm, false));
            // Describe reads the live quest list, so with the menu still open it now says "No
            // quests".
            Host.Gm.gameData.quests.Clear();
            Assert.Equal("No quests", D(qm, false));

            Assert.Equal("Mira, level 2, HP 26 of 26, MP 5 of 8", D(new ItemCharacterMenu(null, null) { selection = 1 }, false));
            // Selection 3 has no party member, so it reads "nobody".
            Assert.Equal("nobody", D(new ItemCharacterMenu(null, null) { selection = 3 }, false));
            Assert.Equal("Gio learned Trash Talk. Enemies go for you.", D(new NewSkillMenu(null, gio, SpellLibrary.Lib["TrashTalk"]), true));
            Assert.Equal("System menu. quit to title", D(new SystemMenu(Host.Gm, null) { selection = SystemMenu.Selections.QUIT_TO_TITLE }, true));
            Assert.Equal("", D(new TextCrawlMenu(new[] { "Once" }, null), true));
            // A menu kind Describe does not know gives null rather than text.
            Assert.Null(D(new NarrationTests.OddMenu(), true));
        }

        // FriendlyTile: empty and wall-ish names are walls, water and rivers, camel case and acronyms split, filler words dropped.
        [Theory]
        [InlineData(null, "wall")]
        [InlineData("__12", "wall")]
        [InlineData("StoneFloor", "wall")]
        [InlineData("BrickWall", "wall")]
        [InlineData("DarkCorner", "wall")]
        [InlineData("RiverBend", "river")]
        [InlineData("Ocean_Deep", "water")]
        [InlineData("TVStand", "TV stand")]
        [InlineData("old_Sofa_Label", "old couch")]
        [InlineData("FamilyPic2", "family picture")]
        [InlineData("ChestOpen", "chest")]
        public void FriendlyTileNames(string sprite, string expected) { Assert.Equal(expected, Game.Call("FriendlyTile", sprite)); }

        // SurfaceOf: the first family that matches wins, in the order snow, carpet, grass, dirt, stone, else wood.
        [Theory]
        [InlineData(null, "wood")]
        [InlineData("SnowRock", "snow")]
        [InlineData("IceTile", "snow")]
        [InlineData("CarpetGrass", "carpet")]
        [InlineData("RugRed", "carpet")]
        [InlineData("GrassPath", "grass")]
        [InlineData("RockyBrick", "dirt")]
        [InlineData("StoneWall", "stone")]
        [InlineData("WoodFloor", "wood")]
        public void SurfaceOrder(string sprite, string expected) { Assert.Equal(expected, Game.Call("SurfaceOf", sprite)); }

        // ReadKv: comments, blank lines and sections are skipped, only the first '=' splits, keys ignore case and the last one wins.
        [Fact]
        public void ReadKvRules()
        {
            // A scratch file in the plug-in's folder, removed in the finally block.
            string f = Path.Combine(Game.Dir, "readkv_test.ini");
            // Two "; " and "#" comment lines, a section, and a blank line come first. " url = a=b
            // " trims to url and "a=b". "Key=1" is replaced by "key=2". "=orphan" with no key and
            // "nothing" with no '=' both add nothing, which leaves 2 entries.
            File.WriteAllText(f, "; note\n# url=no\n[update]\n\n url = a=b \nKey=1\nkey=2\n=orphan\nnothing\n");
            try
            {
                var r = (Dictionary<string, string>)Game.Call("ReadKv", f);
                Assert.Equal(2, r.Count);
                // Looking up "URL" for "url" shows the keys ignore case.
                Assert.Equal("a=b", r["URL"]);
                Assert.Equal("2", r["key"]);
            }
            finally { File.Delete(f); }
        }

        // Newer: parts compare as numbers, missing parts are 0, and a bad or missing version is never newer.
        [Theory]
        [InlineData("1.10", "1.9", true)]
        [InlineData("0.2.2", "0.2.1", true)]
        [InlineData("0.2.1", "0.2.1", false)]
        [InlineData("1.2", "1.2.0", false)]
        [InlineData("0.1.9", "0.2.1", false)]
        [InlineData("0.3.x", "0.2.1", true)]
        [InlineData("x.3", "0.2.1", false)]
        [InlineData(null, "0.2.1", false)]
        public void NewerCompares(string server, string mine, bool expected) { Assert.Equal(expected, Game.Call("Newer", server, mine)); }

        // QuoteArg: quotes and the backslashes before them are escaped, trailing backslashes doubled, others kept.
        [Theory]
        [InlineData(null, "\"\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
        [InlineData("a\\\\\"b", "\"a\\\\\\\\\\\"b\"")]
        [InlineData("C:\\dir\\", "\"C:\\dir\\\\\"")]
        public void QuoteArgEscapes(string arg, string expected) { Assert.Equal(expected, Game.Call("QuoteArg", arg)); }

        // A WAV file: header tag, fmt chunk (format, channels, 44100 Hz, bits), an odd-length chunk, then the data.
        static byte[] Wav(string tag, short format, short channels, short bits, short[] samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size field is written as 0.
            w.Write(System.Text.Encoding.ASCII.GetBytes(tag)); w.Write(0); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // Byte rate and block align follow from the arguments. For 2 channels of 16 bits that
            // is 44100 × 4 = 176400 bytes a second and 4 bytes a frame.
            w.Write(16); w.Write(format); w.Write(channels); w.Write(44100); w.Write(44100 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            // The LIST chunk declares 3 bytes but 4 follow, the last one padding to an even
            // length. The loader has to skip it to find the data chunk.
            w.Write(System.Text.Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });
            // The data size is always 2 bytes a sample, whatever bits says.
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
            foreach (short s in samples) w.Write(s);
            w.Flush();
            return ms.ToArray();
        }

        // LoadWav: a bad header, a short file, 8-bit or non-PCM data are refused; stereo 16-bit gives frames = samples / 2, past a padded chunk.
        [Fact]
        public void LoadWavChecksFormat()
        {
            // LoadWav is a static non-public method on the sound class, taking a path and a clip
            // name.
            MethodInfo load = Game.Sfx.GetMethod("LoadWav", BindingFlags.Static | BindingFlags.NonPublic);
            string f = Path.Combine(Game.Dir, "loadwav_test.wav");
            Func<byte[], AudioClip> Load = b => { File.WriteAllBytes(f, b); return (AudioClip)load.Invoke(null, new object[] { f, "t" }); };
            // Six 16-bit samples: as stereo they make 3 frames. short.MinValue scales to -1 and
            // 16384 to 0.5.
            short[] four = { short.MinValue, 0, 16384, 0, 0, 0 };
            try
            {
                // Only a RIFF tag is accepted.
                Assert.Null(Load(Wav("RIFX", 1, 1, 16, four)));
                // Cut to 43 bytes, the file ends inside the LIST chunk, before any data chunk.
                Assert.Null(Load(Wav("RIFF", 1, 1, 16, four).AsSpan(0, 43).ToArray()));
                Assert.Null(Load(Wav("RIFF", 1, 1, 8, four)));
                // Format 3 is IEEE float, not PCM.
                Assert.Null(Load(Wav("RIFF", 3, 1, 16, four)));
                AudioClip c = Load(Wav("RIFF", 1, 2, 16, four));
                // An AudioClip's samples count frames per channel: 6 samples / 2 channels = 3.
                Assert.Equal(3, c.samples);
                Assert.Equal(2, c.channels);
                Assert.Equal(44100, c.frequency);
                // The clip data holds the samples interleaved and scaled, so its first three
                // values are the first three shorts.
                Assert.Equal(new[] { -1f, 0f, 0.5f }, c.data.AsSpan(0, 3).ToArray());
            }
            finally { File.Delete(f); }
        }
    }
}
