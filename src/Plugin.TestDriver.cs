/*
 * Runs a scripted test session inside the live game. Each call of DriverTick takes at most one
 * line from driverLines, splits it into a lowercase command word and the raw remainder, and acts
 * on the game manager gm, its dungeon, world map, combat controller and party. A countdown in
 * driverWait spaces the lines out, and polling commands step driverIdx back by one so the same
 * line runs again after a short delay. Private game methods are reached by name through CallPriv
 * or Harmony's AccessTools, while several commands only drive the mod's own navigation, sound and
 * update state. Each line runs inside one try block, so a malformed line is logged and skipped
 * rather than ending the run.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

namespace GeoMythicaAccess
{
    // Geo Mythica access mod.
    public partial class Plugin : BaseUnityPlugin
    {
        // The Trash Talk buff the driver applied, watched until it ends.
        private static BuffInstance ttWatch;
        /// <summary>
        /// Game time (Time.time, which follows the time scale) at which trashtalk applied ttWatch;
        /// the two are assigned together.
        /// </summary>
        private static float ttWatchStart;

        // Test driver: drives the game's own menus through their own key
        // handlers, inside the real game. Commands come one per line from a
        // file next to the mod (autotest.txt), which is renamed when done.
        private void DriverTick()
        {
            // Nothing happens until a command list is loaded and the game manager exists; once the
            // list is exhausted, driverDone turns every later call into a no-op.
            if (driverLines == null || driverDone || gm == null) return;
            // Unscaled time is used so a pause or a slowed time scale does not stretch the waits:
            // a wait of 1.5 ends after 1.5 real seconds.
            driverWait -= Time.unscaledDeltaTime;
            // A call that gets past this point runs at most one line, so two lines never run in
            // the same call.
            if (driverWait > 0f) return;
            // driverIdx only grows, apart from the polling commands that step it back, so reaching
            // Count means every line has been consumed.
            if (driverIdx >= driverLines.Count)
            {
                driverDone = true;
                Log("TEST DRIVER: finished");
                // Renaming means the script is no longer found under its old name. Any failure,
                // such as an existing autotest.done.txt, is swallowed because the run has already
                // ended.
                try { File.Move(Path.Combine(pluginDir, "autotest.txt"), Path.Combine(pluginDir, "autotest.done.txt")); } catch { }
                return;
            }
            // The index advances before the line is parsed, so a line that throws below is not
            // retried. Polling commands undo the advance with driverIdx-- when they want to
            // repeat.
            string raw = driverLines[driverIdx++].Trim();
            // Empty lines and lines starting with # still use up a call but run nothing.
            if (raw.Length == 0 || raw.StartsWith("#")) return;
            // Splitting into at most two parts keeps spaces inside the argument: "nav select old
            // door" gives cmd "nav" and arg "select old door".
            string[] parts = raw.Split(new char[] { ' ' }, 2);
            // Only the command word is lowercased. Arguments keep their case, which matters for
            // shop names, map files and enum names parsed below.
            string cmd = parts[0].ToLowerInvariant();
            string arg = parts.Length > 1 ? parts[1] : string.Empty;
            // Each line is logged before it runs, so any error logged by the catch follows the
            // line that caused it.
            Log("TEST DRIVER> " + raw);
            try
            {
                switch (cmd)
                {
                    case "wait":
                        // Sets the pause before the next line. The invariant culture makes "wait
                        // 0.5" read as half a second whatever the system locale.
                        driverWait = float.Parse(arg, CultureInfo.InvariantCulture);
                        break;
                    case "waittitle":
                        // Polls every half second by re-queuing this same line until the main menu
                        // is the title screen. Unlike waitwalk and waitexplore, it has no time
                        // limit.
                        if (!(gm.mainMenu is TitleScreen)) { driverIdx--; driverWait = 0.5f; }
                        break;
                    case "newgame":
                        gm.StartNewGame(true);
                        break;
                    case "difficulty":
                        // Confirms whatever the second query menu has selected, if one is open;
                        // with none open, the line does nothing.
                        if (gm.query2Menu != null) gm.query2Menu.OnConfirm();
                        break;
                    case "loadslot":
                        {
                            // The save list is loaded before saveGame is indexed. A slot number
                            // outside the array throws, and the catch at the end logs it.
                            SaveLoadManager.LoadGames();
                            int slot = int.Parse(arg);
                            GameData g = SaveLoadManager.saveGame[slot];
                            // Empty or deleted slots are only logged; this break leaves the switch
                            // from inside the nested block.
                            if (g == null || g.deleted) { Log("TEST DRIVER: slot " + slot + " empty"); break; }
                            gm.StartSavedGame(g);
                            break;
                        }
                    case "key":
                        {
                            // Key presses go to whichever menu TopMenu returns. An unrecognised
                            // key name such as "enter" is silently ignored.
                            MenuModel tm = TopMenu();
                            if (tm == null) { Log("TEST DRIVER: no menu for key"); break; }
                            if (arg == "up") tm.OnUpKey();
                            else if (arg == "down") tm.OnDownKey();
                            else if (arg == "left") tm.OnLeftKey();
                            else if (arg == "right") tm.OnRightKey();
                            else if (arg == "confirm") tm.OnConfirm();
                            else if (arg == "cancel") tm.OnCancel();
                            break;
                        }
                    case "openmenu":
                        // The pause menu is opened only while a dungeon or the world map exists,
                        // so the line is ignored on the title screen.
                        if (gm.dungeon != null || gm.worldMap != null) gm.OpenMainMenu();
                        break;
                    case "closemenu":
                        gm.ResumePausedGame();
                        break;
                    case "scan":
                        DoScan();
                        break;
                    case "pos":
                        DoPosition();
                        break;
                    case "party":
                        DoParty(-1);
                        break;
                    case "money":
                        DoMoney();
                        break;
                    case "quests":
                        DoQuests();
                        break;
                    case "chest":
                        // Opens the first chest that is still closed, through the dungeon's
                        // private OpenChest. The inner break stops after one chest; with every
                        // chest open, nothing happens.
                        if (gm.dungeon != null)
                            foreach (DungeonInstance.ChestInstance c in gm.dungeon.chestInstances)
                                if (!gm.dungeon.IsChestOpen(c))
                                {
                                    CallPriv(gm.dungeon, "OpenChest", new object[] { c });
                                    break;
                                }
                        break;
                    case "talk":
                        // Runs only when no script is active, so it cannot replace a conversation
                        // in progress. The first NPC with a map script and a category other than
                        // None is used: its script becomes current at command 0, and then that
                        // command is started, the same sequence examine and examinefind use.
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                            foreach (NpcInstance n in gm.dungeon.npcInstances)
                                if (n.mapDef != null && n.mapDef.script != null && n.def.category != NpcLibrary.NpcCategory.None)
                                {
                                    gm.dungeon.currentScript = n.mapDef.script;
                                    gm.dungeon.currentScriptCommandIndex = 0;
                                    n.mapDef.script.commands[0].Start(gm.dungeon, gm.dungeon);
                                    break;
                                }
                        break;
                    case "advance":
                        {
                            // Confirm the running script/popup, like pressing Enter.
                            DungeonInstance d = gm.dungeon;
                            // A running script takes precedence, receiving Confirm at its current
                            // command after MessageTimer is set to 20. Only without a script is a
                            // plain message box closed.
                            if (d != null && d.currentScript != null)
                            {
                                d.MessageTimer = 20f;
                                d.currentScript.commands[d.currentScriptCommandIndex].OnKey("Confirm", d, d);
                            }
                            else if (d != null && d.mode == DungeonInstance.DungeonModes.Message)
                            {
                                // Closing a plain message clears its text and icon index and puts
                                // the dungeon straight back into walking mode.
                                d.messageText = null;
                                d.messageIconIndex = -1;
                                d.mode = DungeonInstance.DungeonModes.Walk;
                            }
                            break;
                        }
                    case "slots":
                        {
                            SaveLoadManager.LoadGames();
                            // Slots 0 to 31 are checked. Null slots are left out, while deleted
                            // ones are still passed to SlotLine.
                            for (int s = 0; s < 32; s++)
                                if (SaveLoadManager.saveGame[s] != null)
                                    Log("TEST DRIVER slot: " + SlotLine(s));
                            break;
                        }
                    case "combatinfo":
                        // Current combat state, for tracing stuck combats.
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            CombatController cc = gm.dungeon.combatController;
                            // Dumps the controller's state, menu state, entry count, selection and
                            // both lock flags, plus the dungeon mode and monster group count, on
                            // one line.
                            Log("TEST DRIVER combat: active=" + cc.active + " state=" + cc.state + " menuState=" + cc.menuState + " items=" + cc.menuItems.Count + " sel=" + cc.menuSelection + " menuLocked=" + cc.menuLocked + " commandsLocked=" + cc.commandsLocked + " mode=" + gm.dungeon.mode + " groups=" + gm.dungeon.monsterGroupInstances.Count);
                        }
                        break;
                    case "unlockmenu":
                        // Clear the combat menu-disable flags.
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            // All three disable flags are cleared together; ccstate clears the
                            // same three before pinning a menu state.
                            gm.dungeon.combatController.menuLocked = false;
                            gm.dungeon.combatController.commandsLocked = false;
                            gm.gameData.combatMenuDisabled = false;
                        }
                        break;
                    case "startcombat":
                        {
                            // With no argument the first monster group is used. "startcombat 2"
                            // needs at least three groups; otherwise the line only logs.
                            int gi = arg.Length > 0 ? int.Parse(arg) : 0;
                            if (gm.dungeon != null && gm.dungeon.monsterGroupInstances.Count > gi)
                                gm.dungeon.StartPreCombat(gm.dungeon.monsterGroupInstances[gi], null);
                            else
                                Log("TEST DRIVER: no monster group " + gi + " here");
                            break;
                        }
                    case "combatmenu":
                        // StartCombatMenu is private and called by name, and only while the
                        // controller reports combat as active.
                        if (gm.dungeon != null && gm.dungeon.combatController != null && gm.dungeon.combatController.active)
                            CallPriv(gm.dungeon.combatController, "StartCombatMenu", new object[0]);
                        else
                            Log("TEST DRIVER: combat not active");
                        break;
                    case "combatforce":
                        {
                            // Test aid: force the combat menu open.
                            if (gm.dungeon != null && gm.dungeon.combatController != null && gm.dungeon.combatController.active)
                            {
                                CombatController cc = gm.dungeon.combatController;
                                int alive = 0;
                                // Monsters with HP above zero are counted for the diagnostic line
                                // before any state is changed.
                                foreach (NpcInstance en in cc.npcs) if (en.hp > 0) alive++;
                                Log("TEST DRIVER combat diag: monsters alive " + alive + " of " + cc.npcs.Count + ", party0 inCombat=" + gm.gameData.party[0].IsInCombat() + " state=" + gm.gameData.party[0].combatState);
                                // The controller is then forced to the start page of the menu,
                                // with selection and scroll at the top and the combat clock
                                // stopped; ccrealtime sets the clock running again.
                                cc.state = CombatController.States.Menu;
                                cc.menuState = CombatController.MenuStates.Start;
                                cc.menuSelection = 0;
                                cc.menuTop = 0;
                                cc.clockRunning = false;
                            }
                            break;
                        }
                    case "shop":
                        // Open a shop by name, for testing (same menu the
                        // shopkeeper opens).
                        gm.mainMenu = new ShopMenu(gm, delegate { gm.mainMenu = null; }, ShopLibrary.Lib[arg]);
                        break;
                    case "testquery":
                        // Both answers only dismiss the prompt by clearing queryMenu.
                        gm.ShowQuery(delegate { gm.queryMenu = null; }, delegate { gm.queryMenu = null; }, "Test question: do you want to continue?", "Yes", "No", false, null);
                        break;
                    case "testbigquery":
                        // All three callbacks of the big query clear queryMenu, so any answer
                        // dismisses it.
                        gm.ShowBigQuery(delegate { gm.queryMenu = null; }, delegate { gm.queryMenu = null; }, "Test big question line one", "line two", "First option", "Second option", true, delegate { gm.queryMenu = null; });
                        break;
                    case "postcombat":
                        // Synthesises victory messages without running a fight.
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            CombatController cc = gm.dungeon.combatController;
                            // Cleared first so only the two test lines are shown, from the first
                            // one. The mode is set to PostCombat so the dungeon displays them.
                            cc.postCombatMessages.Clear();
                            cc.postCombatMessages.Add(new CombatController.PostCombatMessage { text = "Test: Gio reached level 2!" });
                            cc.postCombatMessages.Add(new CombatController.PostCombatMessage { text = "Test: Earned 12 XP and 3 USD." });
                            cc.currentPostCombatMessage = 0;
                            gm.dungeon.mode = DungeonInstance.DungeonModes.PostCombat;
                        }
                        break;
                    case "postnext":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                            gm.dungeon.combatController.currentPostCombatMessage++;
                        break;
                    case "endcombat":
                        // Returns the dungeon to walking mode without touching the combat
                        // controller's own state.
                        if (gm.dungeon != null) gm.dungeon.mode = DungeonInstance.DungeonModes.Walk;
                        break;
                    case "combatsel":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                            gm.dungeon.combatController.menuSelection = int.Parse(arg);
                        break;
                    case "examine":
                        // Like pressing Confirm in front of the n-th examinable
                        // map feature.
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                        {
                            // Only confirm-required hotspots are counted, in map order: "examine
                            // 0" starts the first such hotspot and "examine 2" the third, skipping
                            // any automatic ones in between.
                            int idx = int.Parse(arg);
                            int seen = 0;
                            foreach (DungeonMap.Hotspot h in gm.dungeon.map.hotspots)
                            {
                                if (!h.confirmRequired) continue;
                                // seen is compared before it is incremented, so the first counted
                                // hotspot matches index 0.
                                if (seen++ == idx)
                                {
                                    gm.dungeon.currentScript = h.script;
                                    gm.dungeon.currentScriptCommandIndex = 0;
                                    h.script.commands[0].Start(gm.dungeon, gm.dungeon);
                                    break;
                                }
                            }
                        }
                        break;
                    case "gotoexit":
                        // Move the player onto an automatic hotspot that opens
                        // the named exit (no UI step), to test map transitions.
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                        {
                            foreach (DungeonMap.Hotspot h in gm.dungeon.map.hotspots)
                            {
                                HsInfo t = new HsInfo();
                                // A fresh HsInfo and condition list are built for each hotspot, so
                                // results from one hotspot cannot carry into the next.
                                Classify(h.script, t, 0, new List<KeyValuePair<IfCommand, bool>>());
                                FinishClassify(t);
                                // Only hotspots that fire on their own qualify: an exit label, no
                                // Confirm needed and no facing direction required.
                                if (t.exitLabel != null && !h.confirmRequired && h.directionRequired == Direction.None)
                                {
                                    CharacterInstance pc = gm.dungeon.GetPlayerCharacter();
                                    // The player is placed at the centre of the first matching
                                    // hotspot's rectangle; velocity is left as it was.
                                    pc.pos = h.rect.center;
                                    Log("TEST DRIVER: moved to exit '" + t.exitLabel + "'");
                                    break;
                                }
                            }
                        }
                        break;
                    case "wtalk":
                        // Talk to the first worldmap town NPC with a line.
                        if (gm.worldMap != null)
                            foreach (WorldMapInstance.NpcInstance wn in gm.worldMap.npcInstances)
                                if (wn.messageBlocks != null && wn.messageBlocks.Count > 0)
                                {
                                    // StartTalkToNpc is private on the world map and reached by
                                    // name. NPCs without message blocks are skipped, and only the
                                    // first one with a line is used.
                                    CallPriv(gm.worldMap, "StartTalkToNpc", new object[] { wn });
                                    break;
                                }
                        break;
                    case "wadvance":
                        if (gm.worldMap != null && gm.worldMap.mode == WorldMapInstance.WorldMapModes.TalkingToNpc)
                        {
                            // Each line shows the next message. Once the index passes the last
                            // one, the world map returns to walking: with three messages, starting
                            // at index 0, the third wadvance reaches 3 and ends the talk.
                            gm.worldMap.talkMessageIndex++;
                            if (gm.worldMap.talkMessageIndex >= gm.worldMap.talkMessages.Count)
                                gm.worldMap.mode = WorldMapInstance.WorldMapModes.Walk;
                        }
                        break;
                    case "nav":
                        {
                            // The subcommand is the first word of the argument; next/prev and
                            // catnext/catprev step by one in either direction.
                            string[] na = arg.Split(' ');
                            string sub = na[0];
                            if (sub == "next") NavStep(1);
                            else if (sub == "prev") NavStep(-1);
                            else if (sub == "catnext") NavCategory(1);
                            else if (sub == "catprev") NavCategory(-1);
                            else if (sub == "read") NavRead();
                            else if (sub == "walk") NavWalk();
                            else if (sub == "list") DoScan();
                            else if (sub == "cat") { navCat = int.Parse(na[1]); NavEnsure(true); navIdx = -1; navSelKey = null; Log("TEST DRIVER nav category " + CatNames[navCat] + " count " + navList.Count); }
                            else if (sub == "select")
                            {
                                // Substring(7) drops "select " (seven characters) from arg: "nav
                                // select Door" searches for "door" in every label, ignoring case,
                                // and selects the first match and saves its key.
                                string want = arg.Substring(7).ToLowerInvariant();
                                NavEnsure(true);
                                for (int i = 0; i < navList.Count; i++)
                                    if (navList[i].label.ToLowerInvariant().Contains(want)) { navIdx = i; navSelKey = navList[i].key; Log("TEST DRIVER selected " + navList[i].label); break; }
                            }
                            break;
                        }
                    case "waitwalk":
                        // Wait, up to two minutes, until the walk has ended.
                        if (walk != null && driverWalkWait < 120f)
                        {
                            driverIdx--;
                            driverWait = 0.25f;
                            driverWalkWait += 0.25f;
                        }
                        else
                        {
                            driverWalkWait = 0f;
                            Log("TEST DRIVER walk finished (walk active=" + (walk != null) + ")");
                        }
                        break;
                    case "waitexplore":
                        {
                            // The game counts as busy with no dungeon, a running script, any mode
                            // other than Walk, or the screen faded out.
                            bool active = gm.dungeon == null || gm.dungeon.currentScript != null
                                || gm.dungeon.mode != DungeonInstance.DungeonModes.Walk || gm.fader.IsFaded();
                            // Same retry pattern as waitwalk, every half second for up to 120
                            // seconds (240 polls). The log reports the seconds spent waiting.
                            if (active && driverExploreWait < 120f)
                            {
                                driverIdx--;
                                driverWait = 0.5f;
                                driverExploreWait += 0.5f;
                            }
                            else
                            {
                                Log("TEST DRIVER explore ready after " + driverExploreWait + " s");
                                // The wait starts again from zero for the next waitexplore.
                                driverExploreWait = 0f;
                            }
                            break;
                        }
                    case "axis":
                        // Hold a raw axis value for n seconds.
                        {
                            string[] hv = arg.Split(' ');
                            // Arguments are horizontal value, vertical value and duration: "axis 1
                            // 0 2" sets testH to 1 and testV to 0 until two real seconds from now.
                            // Fewer than three numbers throws and is logged.
                            testH = float.Parse(hv[0], CultureInfo.InvariantCulture);
                            testV = float.Parse(hv[1], CultureInfo.InvariantCulture);
                            // realtimeSinceStartup ignores the time scale, so the hold lasts the
                            // same real time even when the game is paused or slowed.
                            testAxisUntil = Time.realtimeSinceStartup + float.Parse(hv[2], CultureInfo.InvariantCulture);
                            break;
                        }
                    case "logpos":
                        {
                            int tx, ty; Direction face;
                            // PlayerTile supplies the tile and facing in any mode; pixel position,
                            // velocity and state details are added only inside a dungeon.
                            PlayerTile(out tx, out ty, out face);
                            string extra = string.Empty;
                            if (gm.dungeon != null)
                            {
                                CharacterInstance pp = gm.dungeon.GetPlayerCharacter();
                                extra = " px " + pp.pos.x.ToString("0.0") + "," + pp.pos.y.ToString("0.0")
                                    + " vel " + pp.velocity.x.ToString("0.0") + "," + pp.velocity.y.ToString("0.0")
                                    + " mode " + gm.dungeon.mode + " script " + (gm.dungeon.currentScript != null)
                                    + " menu " + (TopMenu() != null) + " faded " + gm.fader.IsFaded();
                            }
                            Log("TEST DRIVER POS tile x " + tx + " y " + ty + " facing " + face + extra);
                            break;
                        }
                    case "tp":
                        {
                            // tp x y : teleport the player to a dungeon tile and stop.
                            string[] tt = arg.Split(' ');
                            if (gm.dungeon != null)
                            {
                                CharacterInstance pp = gm.dungeon.GetPlayerCharacter();
                                // Tiles are 16 pixels with the centre at +8, and y is negated: "tp
                                // 3 5" puts the player at (56, -88).
                                pp.pos = new Vector2(int.Parse(tt[0]) * 16 + 8, -(int.Parse(tt[1]) * 16 + 8));
                                // Velocity is zeroed so the player stays on the tile instead of
                                // carrying earlier motion.
                                pp.velocity = Vector2.zero;
                                Log("TEST DRIVER: teleported to tile " + tt[0] + "," + tt[1]);
                            }
                            break;
                        }
                    case "tppix":
                        {
                            // tppix x y : teleport the player to a dungeon pixel
                            // position and stop.
                            string[] tt = arg.Split(' ');
                            if (gm.dungeon != null)
                            {
                                CharacterInstance pp = gm.dungeon.GetPlayerCharacter();
                                // Pixel coordinates are used as given, with no tile conversion or
                                // sign change, so "tp 3 5" and "tppix 56 -88" reach the same
                                // point.
                                pp.pos = new Vector2(float.Parse(tt[0], CultureInfo.InvariantCulture), float.Parse(tt[1], CultureInfo.InvariantCulture));
                                pp.velocity = Vector2.zero;
                                Log("TEST DRIVER: teleported to pixel " + arg);
                            }
                            break;
                        }
                    case "startmap":
                        {
                            // startmap <file> x y dir : start a dungeon map directly.
                            string[] sm = arg.Split(' ');
                            // The single parsed position is passed in three places. The direction
                            // must be a Direction member name in matching case, such as East.
                            Vector2 sp = new Vector2(float.Parse(sm[1], CultureInfo.InvariantCulture), float.Parse(sm[2], CultureInfo.InvariantCulture));
                            gm.StartDungeon(sm[0], sp, (Direction)Enum.Parse(typeof(Direction), sm[3]), sp, sp, true, true, false);
                            break;
                        }
                    case "target":
                        DoTarget();
                        break;
                    case "enemies":
                        DoEnemies();
                        break;
                    case "beacon":
                        // Any argument other than off turns the beacon on, including none at all:
                        // "beacon" alone enables it. ccfreeze, escort and easy use the same rule.
                        Sfx.beaconOn = arg.Trim() != "off";
                        Log("TEST DRIVER: beacon " + Sfx.beaconOn);
                        break;
                    case "ccfreeze":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            // Uses the same on/off rule as beacon, applied to the combat
                            // controller's enemiesFrozen flag.
                            gm.dungeon.combatController.enemiesFrozen = arg.Trim() != "off";
                            Log("TEST DRIVER: enemiesFrozen " + gm.dungeon.combatController.enemiesFrozen);
                        }
                        break;
                    case "settarget":
                        {
                            // settarget <index> : aim the current player command at
                            // combat monster n (-1 clears the target).
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                            if (cc == null || pc == null) { Log("TEST DRIVER: settarget: no combat"); break; }
                            int ti = int.Parse(arg);
                            // A negative index clears both fightTarget and target, and a valid
                            // index sets only fightTarget. An index past the last monster changes
                            // and logs nothing.
                            if (ti < 0) { pc.fightTarget = null; pc.target = null; Log("TEST DRIVER: target cleared"); }
                            else if (ti < cc.npcs.Count) { pc.fightTarget = cc.npcs[ti]; Log("TEST DRIVER: fightTarget = " + cc.npcs[ti].GetCombatName()); }
                            break;
                        }
                    case "tpto":
                        {
                            // tpto <enemy> <dx> <dy> : put the player dx,dy tiles
                            // from a combat monster (test aid: arranges melee range).
                            string[] ta = arg.Split(' ');
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                            if (cc == null || pc == null) break;
                            // Arguments are monster index and tile offsets: "tpto 0 1 0" puts the
                            // player 16 units along x from monster 0. Offsets are added in world
                            // units, without the sign flip tp applies to tile y.
                            NpcInstance en = cc.npcs[int.Parse(ta[0])];
                            pc.pos = new Vector2(en.pos.x + int.Parse(ta[1]) * 16f, en.pos.y + int.Parse(ta[2]) * 16f);
                            pc.velocity = Vector2.zero;
                            // Velocity and destinationTile are both cleared after the move; allyto
                            // does the same.
                            pc.destinationTile = null;
                            Log("TEST DRIVER: player to " + pc.pos + " (enemy " + ta[0] + " at " + en.pos + ")");
                            break;
                        }
                    case "ccstate":
                        {
                            // Test aid: pin the combat machine to one menu state.
                            if (gm.dungeon != null && gm.dungeon.combatController != null)
                            {
                                CombatController cc = gm.dungeon.combatController;
                                // Clears the three disable flags and sets state to Menu before
                                // parsing the name, so an unknown MenuStates name throws after
                                // those changes and leaves the menu state unchanged.
                                cc.menuLocked = false; cc.commandsLocked = false; gm.gameData.combatMenuDisabled = false;
                                cc.state = CombatController.States.Menu;
                                cc.menuState = (CombatController.MenuStates)Enum.Parse(typeof(CombatController.MenuStates), arg);
                                cc.menuSelection = 0;
                                cc.menuTop = 0;
                                cc.clockRunning = false;
                                Log("TEST DRIVER: combat menu state " + cc.menuState);
                            }
                            break;
                        }
                    case "ccrealtime":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            // Reverses ccstate and combatforce: state None, menu back to Start and
                            // the combat clock running.
                            gm.dungeon.combatController.state = CombatController.States.None;
                            gm.dungeon.combatController.menuState = CombatController.MenuStates.Start;
                            gm.dungeon.combatController.clockRunning = true;
                            Log("TEST DRIVER: back to real time");
                        }
                        break;
                    case "killenemy":
                        {
                            // killenemy <n>: set one monster's HP to zero (test aid).
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            if (cc != null)
                            {
                                int k = int.Parse(arg);
                                // Only an index inside npcs is used. HP is written straight to
                                // zero, so no damage or death logic runs here.
                                if (k >= 0 && k < cc.npcs.Count) { cc.npcs[k].hp = 0; Log("TEST DRIVER: enemy " + k + " hp set 0 (memory only)"); }
                            }
                            break;
                        }
                    case "combatdump":
                        {
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                            if (cc == null || pc == null) { Log("TEST DRIVER combatdump: none"); break; }
                            // Logs the player's name, position, combat state, dungeon mode and
                            // both targets, then one line per monster with position, HP out of
                            // maximum, and state.
                            Log("TEST DRIVER combatdump: player " + pc.GetCombatName() + " pos " + pc.pos + " state " + cc.state + " mode " + gm.dungeon.mode + " target " + (pc.target == null ? "none" : pc.target.GetCombatName()) + " fightTarget " + (pc.fightTarget == null ? "none" : pc.fightTarget.GetCombatName()));
                            for (int e = 0; e < cc.npcs.Count; e++)
                                Log("TEST DRIVER combatdump: enemy " + e + " " + cc.npcs[e].GetCombatName() + " pos " + cc.npcs[e].pos + " hp " + cc.npcs[e].hp + "/" + cc.npcs[e].GetMaxHP() + " state " + cc.npcs[e].combatState);
                            break;
                        }
                    case "partydump":
                        {
                            // Party slots 0 to 2 are listed, and a null slot prints as empty.
                            for (int i = 0; i <= 2; i++)
                            {
                                CharacterInstance c = gm.gameData.party[i];
                                Log("TEST DRIVER partydump " + i + ": " + (c != null ? c.GetCombatName() + " pos " + c.pos + " hp " + c.hp + " inCombat " + c.IsInCombat() + " nonCombat " + c.isNonCombat : "empty"));
                            }
                            break;
                        }
                    case "enemyto":
                        {
                            string[] words = arg.Split(' ');
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            // Arguments are monster index, party slot, and x and y offsets in
                            // tiles (floats, 16 units each): "enemyto 0 1 2 0" puts monster 0 two
                            // tiles along x from party member 1 and makes that member its target.
                            CharacterInstance ally = gm.gameData.party[int.Parse(words[1])];
                            if (cc == null || ally == null) { Log("TEST DRIVER enemyto: no combat or no ally"); break; }
                            NpcInstance en = cc.npcs[int.Parse(words[0])];
                            en.pos = new Vector2(ally.pos.x + float.Parse(words[2], CultureInfo.InvariantCulture) * 16f, ally.pos.y + float.Parse(words[3], CultureInfo.InvariantCulture) * 16f);
                            en.velocity = Vector2.zero;
                            en.target = ally;
                            Log("TEST DRIVER: enemy " + words[0] + " " + en.GetCombatName() + " to " + en.pos + ", ally " + ally.GetCombatName() + " at " + ally.pos + ", target set");
                            break;
                        }
                    case "allyto":
                        {
                            string[] a = arg.Split(' ');
                            CharacterInstance ally = gm.gameData.party[int.Parse(a[0])];
                            CharacterInstance player = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                            if (ally == null || player == null) break;
                            // allyto takes a party slot and whole-tile offsets from the player;
                            // velocity and destination are cleared as in tpto.
                            ally.pos = new Vector2(player.pos.x + int.Parse(a[1]) * 16f, player.pos.y + int.Parse(a[2]) * 16f);
                            ally.velocity = Vector2.zero;
                            ally.destinationTile = null;
                            Log("TEST DRIVER: ally " + ally.GetCombatName() + " to " + ally.pos + " (player at " + player.pos + ")");
                            break;
                        }
                    case "escort":
                        Sfx.escortOn = arg.Trim() != "off";
                        // escortAnnounced is cleared whenever escort is switched, on or off.
                        escortAnnounced = false;
                        Log("TEST DRIVER: escort " + Sfx.escortOn);
                        break;
                    case "easy":
                        Sfx.easyOn = arg.Trim() != "off";
                        Log("TEST DRIVER: easy " + Sfx.easyOn);
                        break;
                    case "hotkey":
                        {
                            // The argument is hexadecimal: "hotkey 7A" passes 122 to HandleHot,
                            // and the log prints it back in hex.
                            int key = Convert.ToInt32(arg.Trim(), 16);
                            Log("TEST DRIVER: hotkey 0x" + key.ToString("X"));
                            HandleHot(key, false);
                            break;
                        }
                    case "npcspeed":
                        {
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            if (cc == null) break;
                            for (int i = 0; i < cc.npcs.Count; i++)
                                Log("TEST DRIVER npcspeed " + i + " " + cc.npcs[i].GetCombatName() + ": def.walkSpeed " + cc.npcs[i].def.walkSpeed + ", GetMoveSpeed " + cc.npcs[i].GetMoveSpeed() + " (easy " + Sfx.easyOn + ")");
                            break;
                        }
                    case "trashtalk":
                        {
                            CharacterInstance gio = gm.gameData.party[0];
                            Spell spell;
                            if (gio == null || !SpellLibrary.Lib.TryGetValue("TrashTalk", out spell)) { Log("TEST DRIVER trashtalk: no Gio or no spell"); break; }
                            // The buff is built for Gio's current state, its definition is taken
                            // from the spell for Gio, and then it is applied; ttWatch and
                            // ttWatchStart record it and the game time it started.
                            BuffInstance b = new BuffInstance(gm, gio.GetCurrentState(), gio, spell);
                            b.def = spell.GetBuff(gio);
                            gio.ApplyBuff(b);
                            ttWatch = b;
                            ttWatchStart = Time.time;
                            Log("TEST DRIVER trashtalk: buff " + b.def.id + " applied, tickCount " + b.def.tickCount + ", framesPerTick " + b.def.framesPerTick + " (easy " + Sfx.easyOn + ")");
                            break;
                        }
                    case "updoffer":
                        // Fakes an update offer, for testing the update prompt.
                        updOffer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        updOffer["status"] = "ok";
                        updOffer["mod"] = "geomythica";
                        updOffer["version"] = arg.Trim();
                        updOffer["download"] = "/mods/geomythica/test-only.zip";
                        updOffer["sha256"] = new string('0', 64);
                        updPhase = 3;
                        Log("TEST DRIVER: fake update offer " + arg.Trim() + " (the Yes answer must not be used in tests)");
                        break;
                    case "updstate":
                        // updChoice 0 is shown as Yes and any other value as No.
                        Log("TEST DRIVER update: phase " + updPhase + ", choice " + (updChoice == 0 ? "Yes" : "No") + ", asking " + UpdAsking);
                        break;
                    case "setfury":
                        {
                            CharacterInstance gio = gm.gameData.party[0];
                            // Sets the fury of party slot 0 to the given whole number, only if
                            // that slot is filled.
                            if (gio != null) { gio.fury = int.Parse(arg.Trim()); Log("TEST DRIVER: Gio fury " + gio.fury); }
                            break;
                        }
                    case "usecmd":
                        // Uses the command in slot n through the game's own
                        // UseCommand.
                        {
                            CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                            if (cc == null) break;
                            // spamPreventionTimer is cleared before the call; then the private
                            // UseCommand(int) is found through AccessTools and invoked, and its
                            // return value and the resulting state are logged.
                            cc.spamPreventionTimer = 0f;
                            object r = HarmonyLib.AccessTools.Method(typeof(CombatController), "UseCommand", new Type[] { typeof(int) }).Invoke(cc, new object[] { int.Parse(arg.Trim()) });
                            Log("TEST DRIVER: UseCommand(" + arg.Trim() + ") -> " + r + ", state " + cc.state);
                            break;
                        }
                    case "cmdslots":
                        // Six command setups are listed, indexes 0 to 5 printed as slots 1 to 6,
                        // with null setups shown as empty.
                        for (int i = 0; i < 6; i++)
                        {
                            CommandSetup cs = gm.gameData.commandSetups[i];
                            Log("TEST DRIVER slot " + (i + 1) + ": " + (cs != null ? cs.characterName + " " + cs.spellName + " target " + cs.target : "empty"));
                        }
                        break;
                    case "escortstats":
                        // Diagnostics for the escort sound.
                        Log("TEST DRIVER escort: played " + Sfx.escortPlayed + ", on " + Sfx.escortOn + ", announced " + escortAnnounced + ", easy " + Sfx.easyOn);
                        break;
                    case "sfxplay":
                        // Plays a sound by the given name and logs what Sfx.Play returns and how
                        // many sources are playing.
                        Log("TEST DRIVER: sfxplay " + arg + " -> " + Sfx.Play(arg, 0.8f, 0f, 1f) + ", sources playing " + Sfx.Playing());
                        break;
                    case "sfxstats":
                        // Besides the mod's own counters, it counts the AudioListener objects
                        // found in the scene and reads the global listener volume and pause flag.
                        Log("TEST DRIVER SFX: loaded " + Sfx.loaded + " failed " + Sfx.failed + " played " + Sfx.played + " (steps " + Sfx.stepsPlayed + ", bumps " + Sfx.bumpsPlayed + ") bump events " + bumpEvents + " sounds " + bumpSounds + " spoken " + bumpSpoken + " step jumps ignored " + stepJumps + " beacons " + Sfx.beaconsPlayed + " sources playing " + Sfx.Playing() + " listeners " + UnityEngine.Object.FindObjectsOfType<AudioListener>().Length + " listenerVolume " + AudioListener.volume + " paused " + AudioListener.pause);
                        break;
                    case "itemcount":
                        // The item name is passed to GetItemCount exactly as typed.
                        Log("TEST DRIVER item '" + arg + "' count " + gm.gameData.GetItemCount(arg));
                        break;
                    case "examinefind":
                        // examine the first confirm-required hotspot whose text
                        // contains the word: the route to a named container.
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                        {
                            foreach (DungeonMap.Hotspot h in gm.dungeon.map.hotspots)
                            {
                                // FirstMessage is read for every hotspot, but only a
                                // confirm-required one whose first text contains the argument,
                                // ignoring case, is started; the first match wins.
                                string first = FirstMessage(h.script, 0);
                                if (h.confirmRequired && first != null && first.ToLowerInvariant().Contains(arg.ToLowerInvariant()))
                                {
                                    gm.dungeon.currentScript = h.script;
                                    gm.dungeon.currentScriptCommandIndex = 0;
                                    h.script.commands[0].Start(gm.dungeon, gm.dungeon);
                                    Log("TEST DRIVER: examined hotspot '" + first + "'");
                                    break;
                                }
                            }
                        }
                        break;
                    case "wbumpsetup":
                        // Put the player on open world-map ground with an
                        // obstacle to the east, for the bump test.
                        if (gm.worldMap != null)
                        {
                            WorldMapInstance wm = gm.worldMap;
                            GameData gd = gm.gameData;
                            int px = gd.currentWorldMapTileX, py = gd.currentWorldMapTileY;
                            bool placed = false;
                            // Searches square rings of radius 0 to 39 around the current world
                            // tile. Only cells whose larger of |dx| and |dy| equals r are tested,
                            // so r = 1 covers the 8 neighbours and nearer tiles are tried first.
                            for (int r = 0; r < 40 && !placed; r++)
                                for (int dy = -r; dy <= r && !placed; dy++)
                                    for (int dx = -r; dx <= r && !placed; dx++)
                                    {
                                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                                        int tx = px + dx, ty = py + dy;
                                        // A usable tile is in bounds and open, and its east
                                        // neighbour is in bounds and an obstacle.
                                        if (wm.def.IsOutOfBounds(tx, ty) || wm.def.IsObstacle(tx, ty)) continue;
                                        if (wm.def.IsOutOfBounds(tx + 1, ty) || !wm.def.IsObstacle(tx + 1, ty)) continue;
                                        // Only the saved world tile and facing change. placed
                                        // stops all three loops after the first hit; if no tile
                                        // within the rings fits, nothing changes and nothing is
                                        // logged.
                                        gd.currentWorldMapTileX = tx;
                                        gd.currentWorldMapTileY = ty;
                                        gd.currentWorldMapDirection = Direction.East;
                                        placed = true;
                                        Log("TEST DRIVER: world tile " + tx + "," + ty + " (" + SpriteAt(wm.def.tileSprites, tx, ty) + ") has blocked east neighbour " + SpriteAt(wm.def.tileSprites, tx + 1, ty));
                                    }
                        }
                        break;
                    case "joys":
                        // Logs the connected controllers through LogControllers.
                        LogControllers();
                        break;
                    case "log":
                        Log("TEST DRIVER note: " + arg);
                        break;
                    case "quit":
                        Log("TEST DRIVER: quitting");
                        // Application.Quit closes a built game; a line placed after quit may never
                        // run.
                        Application.Quit();
                        break;
                    default:
                        // Unknown commands are logged; the line has already been consumed, so the
                        // run continues with the next one.
                        Log("TEST DRIVER: unknown command " + cmd);
                        break;
                }
            }
            catch (Exception ex) { Log("TEST DRIVER ERROR " + cmd + ": " + ex); }
        }
    }
}
