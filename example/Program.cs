// The start: a console host that plays the part of BepInEx and the game for the plug-in, and no more. It lays out a
// game folder, creates the plug-in as BepInEx does, builds a small game from the stand-ins and runs frames. Keys come
// from standard input, one per line ("H", "PageDown", "Shift+Home", "wait 2"); speech comes out as "NVDA: ..." lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace GeoMythicaAccess.Example
{
    /// <summary>
    /// Runs the plug-in without the game. Start lays out the game folder, creates the Plugin
    /// component, registers one Rewired player with the arrow-key bindings, fills the libraries and
    /// opens the title screen. Run then reads commands line by line. Each frame, Frames advances
    /// the clocks, turns the held keys into button and axis state, runs the game's own logic in
    /// GameFrame, and then calls the plug-in's private Update and LateUpdate, so the plug-in reads
    /// the state the game has just produced. State that lasts across frames lives in Host's static
    /// fields, and Start must run before Run, Press or Frames, which use Plugin, Player, Gm and the
    /// reflected methods.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// With real time on, each frame sleeps about a frame's length, so output comes at the pace
        /// of play.
        /// </summary>
        public static void Main() { Host.Start(); Host.Run(Console.In, true); }
    }

    // A story flag: the chest's key sets it, the door checks it.
    public class FlagCondition : Condition
    {
        /// <summary>
        /// Compared with entries in Flags, which Interact adds lower-cased, so a name must be lower
        /// case to match: "old key" matches a chest holding "Old key".
        /// </summary>
        public string name;
        public override bool Check(DungeonInstance dungeon) { return Host.Flags.Contains(name); }
    }

    public static class Host
    {
        /// <summary>
        /// Every frame advances the clocks by this fixed step, however long the frame really took,
        /// so 30 frames make one second of game time.
        /// </summary>
        public const float Dt = 1f / 30f;
        [DllImport("user32.dll")] static extern void SetKeyHeld(int vk, int held);

        public static Plugin Plugin;
        public static GameMaster Gm;
        public static Rewired.Player Player;
        /// <summary>
        /// Lower-cased item names of the chests opened so far; nothing removes them.
        /// </summary>
        public static readonly HashSet<string> Flags = new HashSet<string>();
        /// <summary>
        /// The plug-in's non-public Update and LateUpdate, looked up by name in Start; if either
        /// were missing, the field would be null and Frames would throw on Invoke.
        /// </summary>
        static MethodInfo update, lateUpdate;
        /// <summary>
        /// Virtual key codes now held; Input rebuilds all button and axis state from this set each
        /// frame.
        /// </summary>
        static readonly HashSet<int> held = new HashSet<int>();
        /// <summary>
        /// For each enemy, the Time.time from which it may hit next. An entry appears when the
        /// enemy first comes within reach, so its first hit waits one full interval. Entries are
        /// never removed.
        /// </summary>
        static readonly Dictionary<NpcInstance, float> nextAttack = new Dictionary<NpcInstance, float>();
        /// <summary>
        /// Makes the combat tutorial appear on the first fight of a run only.
        /// </summary>
        static bool tutorialShown;
        /// <summary>
        /// fleeUntil is when a chosen Run takes effect; calmUntil is the end of the three seconds
        /// after a fight during which touching an enemy starts nothing.
        /// </summary>
        static float fleeUntil, calmUntil;
        // Keyboard keys to the game's actions, as the game's own bindings do.
        static readonly Dictionary<int, string> actions = new Dictionary<int, string> { { 0x26, "Up" }, { 0x28, "Down" }, { 0x25, "Left" }, { 0x27, "Right" }, { 0x0D, "Confirm" }, { 0x1B, "Cancel" } };
        /// <summary>
        /// Case-insensitive names that Press accepts; Press works out other single characters and
        /// function keys itself.
        /// </summary>
        static readonly Dictionary<string, int> named = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Up", 0x26 }, { "Down", 0x28 }, { "Left", 0x25 }, { "Right", 0x27 }, { "Enter", 0x0D }, { "Escape", 0x1B }, { "Space", 0x20 },
            { "PageUp", 0x21 }, { "PageDown", 0x22 }, { "End", 0x23 }, { "Home", 0x24 }, { "Shift", 0x10 }, { "Ctrl", 0x11 }, { "Alt", 0x12 },
        };

        // BepInEx's part: the plug-in's dll is in its plug-in folder; the game folder holds <game>_Data.
        public static void Start()
        {
            // Creates the game folder under the running program's folder, so Application.dataPath
            // names a folder that exists.
            string dir = AppContext.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(dir, "game", "Game_Data"));
            Application.dataPath = Path.Combine(dir, "game", "Game_Data");
            // Set before the component is created on the next line, so the new plug-in gets the
            // location of its own assembly.
            BepInEx.PluginInfo.NextLocation = typeof(Plugin).Assembly.Location;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Binding flags select a private instance method; a public Update would not be found
            // here.
            update = typeof(Plugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
            lateUpdate = typeof(Plugin).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
            Player = new Rewired.Player { id = 0 };
            // Added to the players list, so code that looks players up through ReInput finds the
            // same object that Input fills.
            Rewired.ReInput.players.list.Add(Player);
            // The game's keyboard map binds the arrows to moving (actions 1 and 2).
            var keys = new Rewired.ControllerMap { controllerType = Rewired.ControllerType.Keyboard };
            // Action 1 is left (negative) to right (positive), and action 2 is down (negative) to
            // up (positive): the same signs Input gives the two move axes.
            keys.CreateElementMap(1, Rewired.Pole.Negative, KeyCode.LeftArrow, Rewired.ModifierKeyFlags.None);
            keys.CreateElementMap(1, Rewired.Pole.Positive, KeyCode.RightArrow, Rewired.ModifierKeyFlags.None);
            keys.CreateElementMap(2, Rewired.Pole.Positive, KeyCode.UpArrow, Rewired.ModifierKeyFlags.None);
            keys.CreateElementMap(2, Rewired.Pole.Negative, KeyCode.DownArrow, Rewired.ModifierKeyFlags.None);
            Player.controllers.maps.list.Add(keys);
            // Fills the map, item, shop and spell libraries that the game and the menus later look
            // up by name.
            BuildWorld();
            Gm = new GameObject("GameMaster").AddComponent<GameMaster>();
            Gm.player = Player;
            // The tutorial object starts hidden; while it is active, DungeonFrame treats it as a
            // message that waits for Confirm.
            Gm.ui = new GameUI { tutorialMessageMenu = new GameObject("Tutorial") { activeSelf = false }, tutorialMessageMenuText = new TMPro.TextMeshProUGUI() };
            // Only the title menu exists now; the party is created later by GameFrame, once a game
            // exists with an empty first slot.
            Gm.StartTitleScreen();
        }

        /// <summary>
        /// Reads one command per line until input ends or the game asks to quit. The first 15
        /// frames (half a second) let the title screen and the plug-in run before the first key.
        /// </summary>
        public static void Run(TextReader input, bool realTime)
        {
            string line;
            Frames(15, realTime);
            while (!Application.quitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // "wait N" runs N seconds' worth of frames; the cast drops any fraction, so a wait
                // shorter than one frame runs none. The number is read with the invariant culture,
                // so "1.5" works in any locale, and a malformed number throws.
                if (line.StartsWith("wait ")) Frames((int)(float.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture) / Dt), realTime);
                else Press(line, realTime);
            }
            // A few more frames, so the plug-in sees the state left by the last command.
            Frames(3, realTime);
        }

        // Holds the keys ("Shift+Home") for a fifth of a second, then lets go.
        public static void Press(string keys, bool realTime = false)
        {
            var vks = new List<int>();
            // "Shift+Home" gives Shift and Home from named. An unlisted single character uses its
            // upper-case code ("h" gives 'H', 0x48). Anything else is read as a function key, so
            // "F5" gives 0x6F + 5 = 0x74. An unknown longer name with no number after its first
            // letter throws.
            foreach (string k in keys.Split('+'))
                vks.Add(named.TryGetValue(k, out int vk) ? vk : k.Length == 1 ? char.ToUpperInvariant(k[0]) : 0x6F + int.Parse(k.Substring(1)));
            // All parts go down in the same frame, so a modifier is already held on the frame its
            // main key is first seen.
            foreach (int vk in vks) Hold(vk, true);
            Frames(6, realTime);
            foreach (int vk in vks) Hold(vk, false);
            // The frames with the keys up let Input see the key as released, so a next press of
            // the same key counts as a new press.
            Frames(3, realTime);
        }

        /// <summary>
        /// The held set tracks every call to SetKeyHeld, and Input reads only this set.
        /// </summary>
        public static void Hold(int vk, bool down) { SetKeyHeld(vk, down ? 1 : 0); if (down) held.Add(vk); else held.Remove(vk); }

        public static void Frames(int n, bool realTime = false)
        {
            // Stops early once the game asks to quit.
            for (int i = 0; i < n && !Application.quitRequested; i++)
            {
                // Time.time grows by Dt times the time scale, so with a time scale of 0 it stands
                // still while realtimeSinceStartup keeps going.
                Time.unscaledDeltaTime = Dt;
                Time.realtimeSinceStartup += Dt;
                Time.time += Dt * Time.timeScale;
                // Input, then the game, then the plug-in: in this order the plug-in sees each
                // frame's changes in that same frame.
                Input();
                GameFrame();
                update.Invoke(Plugin, null);
                lateUpdate.Invoke(Plugin, null);
                // Sleeps (int)(33.33) = 33 milliseconds.
                if (realTime) Thread.Sleep((int)(Dt * 1000));
            }
        }

        // Rewired's part: held keys become buttons and the two move axes.
        static void Input()
        {
            // Last frame's actions, copied before the clear, so buttonsDown gets only actions that
            // were not held a frame earlier.
            var wasHeld = new HashSet<string>(Player.buttonsHeld);
            Player.buttonsHeld.Clear(); Player.buttonsDown.Clear();
            Rewired.ReInput.controllers.Keyboard.heldButtons.Clear();
            // The keyboard's held buttons are named by code; Up, for one, is "Key 38".
            foreach (int vk in held) Rewired.ReInput.controllers.Keyboard.heldButtons.Add("Key " + vk);
            // Only the six keys in actions become actions; PageDown, Home, letters and the rest
            // reach only the keyboard's held buttons.
            foreach (int vk in held) if (actions.TryGetValue(vk, out string a)) { Player.buttonsHeld.Add(a); if (!wasHeld.Contains(a)) Player.buttonsDown.Add(a); }
            // Right minus left, so holding both gives 0. The vertical axis counts up as positive.
            Player.axes["Move Horizontal"] = (held.Contains(0x27) ? 1f : 0f) - (held.Contains(0x25) ? 1f : 0f);
            Player.axes["Move Vertical"] = (held.Contains(0x26) ? 1f : 0f) - (held.Contains(0x28) ? 1f : 0f);
        }

        /// <summary>
        /// True only on the first frame of a press, however long the key is held.
        /// </summary>
        static bool Pressed(string action) { return Player.GetButtonDown(action); }

        // The game's part of one frame.
        static void GameFrame()
        {
            // A game whose first party slot is still empty, with no difficulty menu open, has just
            // been chosen from the title. NewGame fills the slot, so this runs only once per new
            // game.
            if (Gm.gameData != null && Gm.gameData.party[0] == null && Gm.query2Menu == null) NewGame();
            // Only the topmost menu takes keys, and while any menu is open the return below keeps
            // the map, the fights and the buffs still.
            MenuModel top = Gm.query2Menu ?? Gm.queryMenu ?? Gm.mainMenu;
            if (top != null)
            {
                if (Pressed("Up")) top.OnUpKey();
                if (Pressed("Down")) top.OnDownKey();
                if (Pressed("Left")) top.OnLeftKey();
                if (Pressed("Right")) top.OnRightKey();
                if (Pressed("Confirm")) top.OnConfirm();
                if (Pressed("Cancel")) top.OnCancel();
                return;
            }
            // Each axis is -1, 0 or 1.
            float h = Player.GetAxisRaw("Move Horizontal"), v = Player.GetAxisRaw("Move Vertical");
            // With neither a world map nor a dungeon open, the frame does nothing more.
            if (Gm.worldMap != null) WorldFrame(Gm.worldMap, h, v);
            else if (Gm.dungeon != null) DungeonFrame(Gm.dungeon, h, v);
        }

        static void DungeonFrame(DungeonInstance d, float h, float v)
        {
            CombatController cc = d.combatController;
            CharacterInstance pc = d.playerCharacter;
            // Buffs tick while time runs, before any mode check, so they also run out during
            // messages and menus. Each loop runs over a copy, so a buff may change the list while
            // it ticks.
            if (Time.timeScale > 0f)
                foreach (CharacterInstance c in Gm.gameData.party) foreach (BuffInstance b in c.buffInstances.ToArray()) b.Tick();
            // In message mode only Confirm acts. While a script is running, its current command
            // takes the key; a plain message is just cleared, and walking resumes.
            if (d.mode == DungeonInstance.DungeonModes.Message)
            {
                if (!Pressed("Confirm")) return;
                if (d.currentScript != null) d.currentScript.commands[d.currentScriptCommandIndex].OnKey("Confirm", d, d);
                else { d.messageText = null; d.mode = DungeonInstance.DungeonModes.Walk; }
                return;
            }
            if (d.mode == DungeonInstance.DungeonModes.PostCombat)
            {
                // Each Confirm moves on one message. With two messages, the second Confirm makes
                // the index 2, which is not below 2, so walking resumes and the controller goes
                // inactive.
                if (Pressed("Confirm") && ++cc.currentPostCombatMessage >= cc.postCombatMessages.Count) { d.mode = DungeonInstance.DungeonModes.Walk; cc.active = false; }
                return;
            }
            // The tutorial holds up everything after it, enemy attacks included, until Confirm
            // hides it and clears its text.
            if (Gm.ui.tutorialMessageMenu.activeSelf)
            {
                if (Pressed("Confirm")) { Gm.ui.tutorialMessageMenu.activeSelf = false; Gm.ui.tutorialMessageMenuText.text = string.Empty; }
                return;
            }
            // Nothing else happens until the second after Run has passed.
            if (d.mode == DungeonInstance.DungeonModes.Fleeing)
            {
                if (Time.time >= fleeUntil) EndFight(d, cc);
                return;
            }
            // While the command menu is open, it takes the keys in place of movement and attacks.
            if (cc.state == CombatController.States.Menu) { CommandMenu(d, cc, pc); return; }
            // Movement runs in every mode that reaches this line, not only in Walk.
            Move(d, pc, h, v);
            if (d.mode == DungeonInstance.DungeonModes.Walk)
            {
                // Allies follow only while walking; in a fight they move only when sent to a tile.
                Follow(Gm.gameData.party);
                if (Pressed("Cancel")) { Gm.OpenMainMenu(); return; }
                if (Pressed("Confirm")) Interact(d, pc);
                // After a fight, touching an enemy starts nothing until calmUntil.
                if (Time.time < calmUntil) return;
                // A living enemy within 48 pixels of the hero starts a fight with its whole group;
                // the first one found in list order decides the group.
                foreach (MonsterGroupInstance g in d.monsterGroupInstances)
                    foreach (NpcInstance n in g.npcs)
                        if (n.hp > 0 && Vector2.Distance(n.pos, pc.pos) < 3 * 16f) { StartCombat(d, g, n); return; }
            }
            else if (d.mode == DungeonInstance.DungeonModes.Combat) CombatFrame(d, cc, pc);
        }

        // The hero walks 80 pixels a second, each axis on its own, so he slides along what blocks the other.
        static void Move(DungeonInstance d, CharacterInstance pc, float h, float v)
        {
            // With no input, the hero keeps his facing.
            if (h == 0f && v == 0f) return;
            // The larger axis sets the facing, and a tie goes to the horizontal one, so a diagonal
            // faces east or west. Negative v is south, because up is positive y.
            pc.direction = Math.Abs(h) >= Math.Abs(v) ? (h < 0f ? Direction.West : Direction.East) : (v < 0f ? Direction.South : Direction.North);
            // At a time scale of 1 this is 80 / 30, about 2.67 pixels a frame.
            float s = 80f * Dt * Time.timeScale;
            // Each axis is moved and checked on its own, horizontal first, so a blocked axis does
            // not stop the other.
            Step(d, pc, h * s, 0f);
            Step(d, pc, 0f, v * s);
            pc.velocity = Vector2.zero;
        }

        // A step that would collide creeps up to the contact instead.
        static void Step(DungeonInstance d, IMovable a, float dx, float dy)
        {
            // A zero step returns at once, so an axis with no movement is never checked for
            // collisions.
            if (dx == 0f && dy == 0f) return;
            // The collision checks learn the intended move only through velocity, so it is set
            // before they run, while pos still holds the old place.
            a.velocity = new Vector2(dx, dy);
            if (!a.PreventTileCollision(d) && !a.PreventNpcCollision(d)) { a.pos = new Vector2(a.pos.x + dx, a.pos.y + dy); return; }
            // After a collision, velocity becomes a one-pixel step with the move's signs: dx of
            // 2.67 gives (1, 0).
            a.velocity = new Vector2(Math.Sign(dx), Math.Sign(dy));
            // Moves one pixel at a time, up to about the step's length (one of dx and dy is always
            // zero here), and stops before the first pixel that would collide.
            for (int i = 0; i < Math.Abs(dx + dy) && !a.PreventTileCollision(d) && !a.PreventNpcCollision(d); i++) a.pos = new Vector2(a.pos.x + a.velocity.x, a.pos.y + a.velocity.y);
        }

        // The allies walk in a line behind the hero, each a tile behind the one ahead.
        static void Follow(CharacterInstance[] party)
        {
            // Each ally follows the one ahead of it, not the hero. With no speed limit, it closes
            // to 16 pixels in a single frame.
            for (int i = 1; i < party.Length; i++) Toward(party[i], party[i - 1].pos, 16f, float.MaxValue);
        }

        // Moves a straight toward a point, at most speed pixels, stopping keep pixels short of it; gives what is left to go.
        static float Toward(IMovable a, Vector2 to, float keep, float speed)
        {
            // Going from (0, 0) toward (30, 40) with keep 16 and no speed limit: dist is 50 and s
            // is 34, so a moves to (20.4, 27.2), and the method returns 50 - 16 - 34 = 0. With a
            // speed of 2.67, s is 2.67 and the method returns 31.33.
            float dx = to.x - a.pos.x, dy = to.y - a.pos.y, dist = (float)Math.Sqrt(dx * dx + dy * dy), s = Math.Min(dist - keep, speed);
            // If a is already within keep, s is not above 0 and a stays put. That is also why dist
            // of 0 never divides here.
            if (s > 0f) a.pos = new Vector2(a.pos.x + dx / dist * s, a.pos.y + dy / dist * s);
            // Within keep, this gives dist - keep, which is negative, so "above zero" means "not
            // yet there".
            return dist - keep - Math.Max(s, 0f);
        }

        // Confirm acts on the tile the hero faces: a chest or a person; else on a spot that holds the hero or the point in front.
        static void Interact(DungeonInstance d, CharacterInstance pc)
        {
            // The hero's tile. Rows grow as y falls: Tile(4, 5) is (72, -88), which gives column
            // 4, row 5.
            int c = (int)Math.Floor(pc.pos.x / 16f), r = (int)Math.Floor(-pc.pos.y / 16f);
            // Steps one tile toward the facing; any facing but North, South or West counts as
            // East.
            if (pc.direction == Direction.North) r--; else if (pc.direction == Direction.South) r++; else if (pc.direction == Direction.West) c--; else c++;
            // A chest's tileY is stored negated, so Populate's tileY of -2 is row 2. Only closed
            // chests count, and opening one adds its item, lower-cased, to Flags for
            // FlagCondition.
            foreach (DungeonInstance.ChestInstance ch in d.chestInstances)
                if (!ch.open && ch.mapDef.tileX == c && -ch.mapDef.tileY == r) { d.OpenChest(ch); Flags.Add(ch.mapDef.item.ToLowerInvariant()); return; }
            // A chest on the faced tile comes before a person; only people with a script respond.
            foreach (NpcInstance n in d.npcInstances)
                if (n.mapDef != null && n.mapDef.script != null && (int)Math.Floor(n.pos.x / 16f) == c && (int)Math.Floor(-n.pos.y / 16f) == r) { RunScript(d, n.mapDef.script); return; }
            // here is the hero's pixel position cut toward zero; front is the centre of the faced
            // tile.
            Vector2Int here = new Vector2Int((int)pc.pos.x, (int)pc.pos.y), front = new Vector2Int(c * 16 + 8, -r * 16 - 8);
            // The first hotspot in list order that needs Confirm, fits the facing (None fits any),
            // and holds either point runs. The door's rect (96, -16, 16, 16) holds (104, -8),
            // which is the front point of a hero at column 6, row 1 facing north.
            foreach (DungeonMap.Hotspot hs in d.map.hotspots)
                if (hs.confirmRequired && (hs.directionRequired == Direction.None || hs.directionRequired == pc.direction) && (hs.rect.Contains(here) || hs.rect.Contains(front))) { RunScript(d, hs.script); return; }
        }

        // Runs a script's commands in order; a message waits for Confirm, which goes on with the commands after it.
        static void RunScript(DungeonInstance d, Script s)
        {
            // The first five kinds of command are handled here and end this script at once, so any
            // commands after them never run.
            for (int i = 0; i < s.commands.Count; i++)
            {
                Command cmd = s.commands[i];
                // Puts the hero at tile (2, 3), next to the cellar's tile at (2, 2) and not on it.
                if (cmd is StartWorldMapCommand) { EnterWorld(2, 3); return; }
                // The shop is always "shop" from the library, and closing it clears mainMenu.
                if (cmd is ShopCommand) { Gm.mainMenu = new ShopMenu(Gm, () => Gm.mainMenu = null, ShopLibrary.Lib["shop"]); return; }
                if (cmd is BankCommand) { Gm.mainMenu = new BankMenu(Gm, () => Gm.mainMenu = null); return; }
                // TrueForAll gives true for an empty list, so an IfCommand with no conditions
                // takes its then block. The chosen block runs as a script of its own.
                if (cmd is IfCommand ic) { bool ok = ic.conditions.TrueForAll(x => x.Check(d)); RunScript(d, ok ? ic.thenBlock : ic.elseBlock); return; }
                // Yes closes the query and runs onYes; No only closes it.
                if (cmd is QueryCommand q) { Gm.ShowQuery(() => { Gm.queryMenu = null; RunScript(d, q.onYes); }, () => Gm.queryMenu = null, "Go up the stairs", "Yes", "No", true, null); return; }
                cmd.Start(d, d);
                // Keeps the script and the command's index, so DungeonFrame hands the next Confirm
                // to this command.
                if (d.mode == DungeonInstance.DungeonModes.Message) { d.currentScript = s; d.currentScriptCommandIndex = i; return; }
            }
        }

        // The world map, with its one traveller.
        public static void EnterWorld(int x, int y)
        {
            // StartWorldMap makes a new instance each time, so the traveller has to be added again
            // on every entry.
            Gm.StartWorldMap("world", x, y, Direction.South);
            // One message block of two lines; WorldFrame lets the hero talk to him from an
            // orthogonally adjacent tile.
            Gm.worldMap.npcInstances.Add(new WorldMapInstance.NpcInstance { tile = new Vector2Int(4, 3), messageBlocks = { new[] { "Traveller: Hill town is to the south-east.", "Keep clear of the forest." } } });
        }

        static void StartCombat(DungeonInstance d, MonsterGroupInstance g, NpcInstance touched)
        {
            // The party is marked as in combat before the pre-combat starts.
            foreach (CharacterInstance c in Gm.gameData.party) c.inCombat = true;
            d.StartPreCombat(g, touched);
            // The tutorial is shown on the first fight only.
            if (tutorialShown) return;
            tutorialShown = true;
            Gm.ui.tutorialMessageMenu.activeSelf = true;
            Gm.ui.tutorialMessageMenuText.text = "Walk up to an enemy and press Enter to attack. Escape opens the command menu.";
        }

        // Each enemy goes for the nearest living party member (the hero while Trash Talk is on him), walks to it at its move
        // speed and hits it every attack interval; an ally sent to a tile walks there. Enter attacks, Escape opens commands.
        static void CombatFrame(DungeonInstance d, CombatController cc, CharacterInstance pc)
        {
            // An attack ends the frame's handling, so on that frame allies and enemies do not
            // move.
            if (Pressed("Confirm")) { Attack(cc, pc, "Attack"); return; }
            if (Pressed("Cancel"))
            {
                // CommandMenu acts on these positions: 0 is Attack, 1 is Trash Talk and 2 is Run.
                cc.menuItems = new List<CombatController.MenuItem> { new CombatController.MenuItem { text = "Attack" }, new CombatController.MenuItem { text = "Trash Talk", description = "Enemies go for you" }, new CombatController.MenuItem { text = "Run" } };
                typeof(CombatController).GetMethod("StartCombatMenu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cc, null);
                return;
            }
            // While time is stopped, keys still work, but nothing moves or hits.
            if (Time.timeScale == 0f) return;
            foreach (CharacterInstance a in Gm.gameData.party)
            {
                // An ally sent to a tile walks at the hero's speed. Once Toward reports nothing
                // left to go, the destination is cleared and the ally stands idle.
                if (a.combatState != ActorInstance.CombatStates.MovingToDestination || a.destinationTile == null) continue;
                if (Toward(a, Util.ToPixelPos(a.destinationTile.Value), 0f, 80f * Dt * Time.timeScale) > 0f) continue;
                a.ResetDestination(); a.combatState = ActorInstance.CombatStates.NotTakingAction;
            }
            // Taunted means the hero has a buff whose definition has the id TrashTalk.
            bool taunted = pc.buffInstances.Exists(b => b.def != null && b.def.id == "TrashTalk");
            foreach (NpcInstance n in cc.npcs)
            {
                if (n.hp <= 0) continue;
                // While the hero is taunted, every enemy targets him; otherwise it picks the
                // nearest living party member.
                n.target = taunted ? pc : null;
                foreach (CharacterInstance c in Gm.gameData.party)
                    if (!taunted && c.hp > 0 && (n.target == null || Vector2.Distance(c.pos, n.pos) < Vector2.Distance(n.target.pos, n.pos))) n.target = c;
                ActorInstance t = n.target;
                // It stops where the two colliders touch.
                float dx = t.pos.x - n.pos.x, dy = t.pos.y - n.pos.y, dist = (float)Math.Sqrt(dx * dx + dy * dy), gap = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // An enemy stops at a gap of 14. With a gap of 20 and a move speed of 0.8, it
                // moves min(6, 0.8) = 0.8 pixels toward its target.
                if (gap > 14f) { float s = Math.Min(gap - 14f, n.GetMoveSpeed() * Time.timeScale); n.pos = new Vector2(n.pos.x + dx / dist * s, n.pos.y + dy / dist * s); }
                // It hits only at a gap of 16 or less, which is two pixels wider than where it
                // stops.
                if (gap > 16f) continue;
                // The first frame in reach only starts the timer; the first hit comes one attack
                // interval later.
                if (!nextAttack.TryGetValue(n, out float at)) at = nextAttack[n] = Time.time + n.GetAttackInterval();
                if (Time.time < at) continue;
                // Every hit does a fixed 3 damage.
                t.TakeDamage(3);
                nextAttack[n] = Time.time + n.GetAttackInterval();
                // Only the hero's death ends the game. It is checked after each enemy's turn, and
                // the loop stops there.
                if (pc.hp <= 0) { d.mode = DungeonInstance.DungeonModes.GameOver; return; }
            }
        }

        // The fight ends: the party stops fighting and walks again, and no new fight starts for three seconds.
        static void EndFight(DungeonInstance d, CombatController cc)
        {
            // Called once the Run delay has passed.
            foreach (CharacterInstance c in Gm.gameData.party) c.inCombat = false;
            cc.active = false;
            d.mode = DungeonInstance.DungeonModes.Walk;
            // Touching an enemy starts nothing for the next three seconds (see calmUntil).
            calmUntil = Time.time + 3f;
        }

        static void CommandMenu(DungeonInstance d, CombatController cc, CharacterInstance pc)
        {
            // Selection is clamped: Up at the first item and Down at the last change nothing.
            if (Pressed("Up")) cc.menuSelection = Math.Max(0, cc.menuSelection - 1);
            if (Pressed("Down")) cc.menuSelection = Math.Min(cc.menuItems.Count - 1, cc.menuSelection + 1);
            // Cancel closes the menu, but a Confirm in the same frame still acts.
            if (Pressed("Cancel")) cc.state = CombatController.States.None;
            if (!Pressed("Confirm")) return;
            cc.state = CombatController.States.None;
            if (cc.menuSelection == 0) { Attack(cc, pc, "Attack"); return; }
            // Run does not end the fight at once: Fleeing lasts one second, and then DungeonFrame
            // calls EndFight.
            if (cc.menuSelection == 2) { d.mode = DungeonInstance.DungeonModes.Fleeing; fleeUntil = Time.time + 1f; return; }
            // Any other selection, which in this list can only be 1, casts Trash Talk on the hero.
            // The buff it gives makes CombatFrame's enemies target him.
            Spell tt = SpellLibrary.Lib["TrashTalk"];
            tt.Execute(pc);
            pc.ApplyBuff(new BuffInstance(Gm, pc.GetCurrentState(), pc, tt) { def = tt.GetBuff(pc) });
        }

        // The hero hits the chosen or nearest enemy within two tiles; a defeated enemy is reported, and the last ends the fight.
        static void Attack(CombatController cc, CharacterInstance pc, string spell)
        {
            // Begins with the hero's fightTarget if it is an NpcInstance.
            NpcInstance t = pc.fightTarget as NpcInstance;
            // Any living enemy that is strictly nearer replaces it, as does any living enemy when
            // the start is null or dead. The chosen target survives only if no living enemy is
            // nearer, ties included.
            foreach (NpcInstance n in cc.npcs)
                if (n.hp > 0 && (t == null || t.hp <= 0 || Vector2.Distance(n.pos, pc.pos) < Vector2.Distance(t.pos, pc.pos))) t = n;
            // The target counts only within 32 pixels in a straight line; otherwise the spell runs
            // with no target.
            pc.target = t != null && Vector2.Distance(t.pos, pc.pos) <= 32f ? t : null;
            SpellLibrary.Lib[spell].Execute(pc);
            bool any = false;
            foreach (NpcInstance n in cc.npcs)
            {
                // A dead enemy is reported only while its state is not Hidden.
                if (n.hp <= 0 && n.combatState != ActorInstance.CombatStates.Hidden) cc.OnActorDefeated(n);
                any |= n.hp > 0;
            }
            // While any enemy is alive, the fight goes on.
            if (any) return;
            foreach (CharacterInstance c in Gm.gameData.party) c.inCombat = false;
            // The defeated group leaves the room.
            Gm.dungeon.npcInstances.RemoveAll(n => cc.monsterGroup.npcs.Contains(n));
            Gm.dungeon.monsterGroupInstances.Remove(cc.monsterGroup);
            // Slot 0 is USD, the first currency NewGame adds.
            Gm.gameData.currencies[0].amount += 12;
            cc.postCombatMessages = new List<CombatController.PostCombatMessage> { new CombatController.PostCombatMessage { text = "Won 12 dollars." }, new CombatController.PostCombatMessage { text = "Gio reached level 3." } };
            cc.currentPostCombatMessage = 0;
            // DungeonFrame then steps through these messages with Confirm and returns to walking
            // after the last.
            Gm.dungeon.mode = DungeonInstance.DungeonModes.PostCombat;
        }

        static void WorldFrame(WorldMapInstance w, float h, float v)
        {
            if (w.mode == WorldMapInstance.WorldMapModes.TalkingToNpc)
            {
                // Each Confirm moves on one line; after the last, walking resumes and the index
                // goes back to -1.
                if (Pressed("Confirm") && ++w.talkMessageIndex >= w.talkMessages.Count) { w.mode = WorldMapInstance.WorldMapModes.Walk; w.talkMessageIndex = -1; }
                return;
            }
            if (Pressed("Cancel")) { Gm.OpenMainMenu(); return; }
            w.HandleHeroMovement(h, v);
            GameData gd = Gm.gameData;
            // The location under the hero, by tile. Its name is shown while the hero stands there
            // and cleared once he leaves.
            WorldMap.Location here = w.def.locations.Find(l => l.tileX == gd.currentWorldMapTileX && l.tileY == gd.currentWorldMapTileY);
            w.messageText = here == null ? null : here.name;
            if (!Pressed("Confirm")) return;
            // The hero enters at Tile(6, 2) facing south, with the allies beside him. Populate
            // adds the people, the chest and the enemies anew on every entry.
            if (here != null && here.dungeonPath != null) { Gm.StartDungeon(here.dungeonPath, Tile(6, 2), Direction.South, Tile(5, 2), Tile(7, 2), true, true, false); Populate(Gm.dungeon); return; }
            // The inn at Hill town heals the party.
            if (here != null && here.name == "Hill town") { Gm.ShowBigQuery(() => { foreach (CharacterInstance c in gd.party) c.hp = c.maxHp; Gm.queryMenu = null; }, () => Gm.queryMenu = null, "Hill town", "Rest at the inn", "Rest", "Walk on", true, null); return; }
            // Only when exactly one tile away horizontally or vertically, not on the same tile and
            // not diagonally; every NPC that fits is talked to.
            foreach (WorldMapInstance.NpcInstance n in w.npcInstances)
                if (Math.Abs(n.tile.x - gd.currentWorldMapTileX) + Math.Abs(n.tile.y - gd.currentWorldMapTileY) == 1)
                    typeof(WorldMapInstance).GetMethod("StartTalkToNpc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(w, new object[] { n });
        }

        // The pixel centre of tile column c, row r.
        public static Vector2 Tile(int c, int r) { return new Vector2(c * 16 + 8, -r * 16 - 8); }

        // The maps, items, shop and skills of the small game.
        static void BuildWorld()
        {
            // 16 columns by 12 rows; all tile arrays are indexed [column][row].
            var room = new DungeonMap { displayName = "Old cellar", sizeXTiles = 16, sizeYTiles = 12 };
            room.tileSprites = new string[16][]; room.tileObstacles = new bool[16][]; room.tileTopObstacles = new bool[16][]; room.tileBottomObstacles = new bool[16][];
            for (int c = 0; c < 16; c++)
            {
                room.tileSprites[c] = new string[12]; room.tileObstacles[c] = new bool[12]; room.tileTopObstacles[c] = new bool[12]; room.tileBottomObstacles[c] = new bool[12];
                for (int r = 0; r < 12; r++)
                {
                    // The outer ring of tiles is wall.
                    bool wall = c == 0 || r == 0 || c == 15 || r == 11;
                    room.tileSprites[c][r] = wall ? "StoneWall" : "WoodFloor";
                    room.tileObstacles[c][r] = wall;
                }
            }
            // Only the sprite changes, so the door stays a wall tile; leaving goes through the
            // door hotspot.
            room.tileSprites[6][0] = "WoodenDoor";
            room.tileObstacles[9][2] = true; // the chest
            // Shown when the exit is confirmed without the key.
            var locked = new Script { commands = { new MessageCommand { text = "The door is locked." } } };
            var leave = new Script { commands = { new ShowSceneCommand { text = "Daylight, at last." }, new StartWorldMapCommand { path = "world" } } };
            // With the "old key" flag, a query asks first and Yes runs leave; without it, the
            // locked message runs.
            var exit = new IfCommand { conditions = { new FlagCondition { name = "old key" } }, thenBlock = new Script { commands = { new QueryCommand { onYes = leave } } }, elseBlock = locked };
            // The rect is the door tile itself (column 6, row 0), used from the tile below it
            // while facing north.
            room.hotspots.Add(new DungeonMap.Hotspot { rect = new RectInt(96, -16, 16, 16), confirmRequired = true, directionRequired = Direction.North, script = new Script { commands = { exit } } });
            // The shop is at column 10, row 6 and the bank at column 1, row 6; both work from any
            // facing.
            room.hotspots.Add(new DungeonMap.Hotspot { rect = new RectInt(160, -112, 16, 16), confirmRequired = true, script = new Script { commands = { new ShopCommand() } } });
            room.hotspots.Add(new DungeonMap.Hotspot { rect = new RectInt(16, -112, 16, 16), confirmRequired = true, script = new Script { commands = { new BankCommand() } } });
            DungeonMap.Lib["cellar"] = room;

            // A 10 by 10 grass map, indexed [x][y]; only the forest tile at (7, 4) blocks.
            var world = new WorldMap { displayName = "Green valley", sizeXTiles = 10, sizeYTiles = 10, tileSprites = new string[10][], tileObstacles = new bool[10][] };
            for (int x = 0; x < 10; x++) { world.tileSprites[x] = new string[10]; world.tileObstacles[x] = new bool[10]; for (int y = 0; y < 10; y++) world.tileSprites[x][y] = "Grass"; }
            world.tileSprites[7][4] = "Forest"; world.tileObstacles[7][4] = true;
            world.locations.Add(new WorldMap.Location { name = "Old cellar", dungeonPath = "cellar", tileX = 2, tileY = 2, isDoor = true });
            world.locations.Add(new WorldMap.Location { name = "Hill town", tileX = 8, tileY = 8 });
            WorldMap.Lib["world"] = world;
            // A level text asset under the world's path, carrying the map's display name.
            Resources.assets["Levels/world"] = new TextAsset { text = "<level displayName=\"Green valley\">" };

            // Prices are in USD, the shop's default currency.
            InventoryLibrary.Lib["Potion"] = new InventoryLibrary.Definition { typeName = "CONSUMABLE", description = "Restores 20 HP.", prices = { { "USD", 5m } } };
            InventoryLibrary.Lib["Stick"] = new InventoryLibrary.Definition { typeName = "WEAPON", description = "A sturdy stick.", prices = { { "USD", 8m } } };
            ShopLibrary.Lib["shop"] = new ShopLibrary.Definition { items = { "Potion", "Stick" } };
            SpellLibrary.Lib["Attack"] = new Spell { name = "Attack", description = "A plain hit.", power = 6 };
            // A buff of 3 ticks, each lasting 30 frames.
            SpellLibrary.Lib["TrashTalk"] = new Spell { name = "Trash Talk", description = "Enemies go for you.", buff = new BuffLibrary.Definition { id = "TrashTalk", tickCount = 3, framesPerTick = 30 } };
        }

        // After the difficulty, the game starts: the party, money and quests, then the cellar.
        static void NewGame()
        {
            GameData gd = Gm.gameData;
            string[] names = { "Gio", "Mira", "Tobb" };
            // Hit points are 30, 26 and 22, and each member starts with Trash Talk and Attack as
            // its autocast.
            for (int i = 0; i < 3; i++)
                gd.party[i] = new CharacterInstance
                {
                    def = new CharacterLibrary.Definition { name = names[i], displayName = names[i], basicAttackName = "Attack", manualAttackName = "Attack" },
                    hp = 30 - i * 4, maxHp = 30 - i * 4, level = 2, mp = 5, maxMp = 8, skills = { "TrashTalk" }, autocast = SpellLibrary.Lib["Attack"],
                };
            // USD must be first, because Attack pays its reward into currencies[0].
            gd.currencies.Add(new GameData.CurrencySlot { name = "USD", amount = 25m });
            gd.currencies.Add(new GameData.CurrencySlot { name = "GEM", amount = 3m });
            gd.quests.Add(new Quest { name = "Leave the cellar", description = "Find a way out of the old cellar." });
            gd.quests.Add(new Quest { name = "Visit Hill town", description = "Someone waits for you in Hill town." });
            gd.inventory.Add(new GameData.InventorySlot { name = "Potion", quantity = 3 });
            // The hero starts at column 4, row 5 facing south, and the allies at (3, 5) and (3,
            // 6).
            Gm.StartDungeon("cellar", Tile(4, 5), Direction.South, Tile(3, 5), Tile(3, 6), true, true, false);
            DungeonInstance d = Gm.dungeon;
            Populate(d);
            var dayOne = new Script { commands = { new ShowTextOverlayCommand { text = "Day one" } } };
            // While the crawl is open, GameFrame gives it all keys and the cellar waits. When it
            // ends, the menu closes and the "Day one" script runs.
            Gm.mainMenu = new TextCrawlMenu(new[] { "Long ago, the valley's key was lost.", "You wake in an old cellar." }, () => { Gm.mainMenu = null; RunScript(d, dayOne); });
        }

        // The cellar's people, chest and enemies.
        static void Populate(DungeonInstance d)
        {
            // The old man stands at column 2, row 8 with 1 hp; Confirm while facing him runs his
            // two messages.
            var man = new NpcInstance { def = new NpcLibrary.Definition { name = "Old man" }, pos = Tile(2, 8), hp = 1, maxHp = 1 };
            man.mapDef = new DungeonMap.Npc { script = new Script { commands = { new MultiMessageCommand { messages = new[] { "Old man: Awake at last?", "The key to the door is in the chest." } } } } };
            d.npcInstances.Add(man);
            // Column 9, row 2 is the tile BuildWorld marked as an obstacle, so the hero has to
            // face the chest rather than step onto it.
            d.chestInstances.Add(new DungeonInstance.ChestInstance { mapDef = new DungeonMap.Chest { tileX = 9, tileY = -2, item = "Old key" } });
            var group = new MonsterGroupInstance { combatBounds = new RectInt(1, -10, 13, 9) };
            foreach (int[] at in new[] { new[] { 12, 9 }, new[] { 13, 8 } })
            {
                // Two slimes, at (12, 9) and (13, 8), each with 10 hp.
                var n = new NpcInstance { def = new NpcLibrary.Definition { name = "Slime", category = NpcLibrary.NpcCategory.Enemy, walkSpeed = 0.8f, attackInterval = 1.5f }, pos = Tile(at[0], at[1]), hp = 10, maxHp = 10 };
                // Each slime is in both lists: the group's list is used for fights, the room's
                // list for collisions and talk, and Attack removes it from both.
                group.npcs.Add(n); d.npcInstances.Add(n);
            }
            d.monsterGroupInstances.Add(group);
        }
    }
}
