using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        #region Test driver
        // Scripted test driver: runs the lines of BepInEx/plugins/autotest.txt one at a time, logs each
        // one as "TEST DRIVER> ..." and renames the file to autotest.done.txt once all have run.
        // Blank lines and lines starting with # are skipped.
        void DriverTick()
        {
            if (driverLines == null || driverDone || gm == null) return;
            // The unscaled delta is used so that "wait" counts real seconds even while the game's
            // time scale is zero or changed, for example in a paused menu.
            driverWait -= Time.unscaledDeltaTime;
            if (driverWait > 0f) return;
            // The end check comes after the wait, so a trailing "wait" still runs its full time
            // before the driver finishes and the file is renamed.
            if (driverIdx >= driverLines.Count)
            {
                driverDone = true;
                Log("TEST DRIVER: finished");
                // Renaming the file keeps the same script from running again on the next start. A
                // failed rename, such as when autotest.done.txt already exists, is ignored, and
                // the file then stays in place.
                try { File.Move(Path.Combine(pluginDir, "autotest.txt"), Path.Combine(pluginDir, "autotest.done.txt")); } catch {}
                return;
            }
            // The index moves on before the line runs, so a command that throws is skipped next
            // tick and is not retried. Commands that must repeat step the index back on purpose.
            string line = driverLines[driverIdx++].Trim();
            // Skipped lines take no delay, but they still use up one tick each, so the next
            // command runs on the following frame.
            if (line.Length == 0 || line.StartsWith("#")) return;
            // Only the first space splits the line, so the argument keeps its inner spaces. The
            // nav, axis, tp and startmap commands split it again on their own.
            string[] sp = line.Split(new[] { ' ' }, 2);
            // Only the command word is lowercased. Arguments are compared exactly as written, so
            // "key Up" does nothing.
            string cmd = sp[0].ToLowerInvariant();
            string arg = sp.Length > 1 ? sp[1] : string.Empty;
            Log("TEST DRIVER> " + line);
            // Any parse error, bad index or missing object is caught here and logged with the
            // command name, and the driver goes on with the next line.
            try
            {
                switch (cmd)
                {
                    // InvariantCulture makes "0.5" parse the same way on machines whose locale
                    // uses a comma as the decimal mark.
                    case "wait": driverWait = float.Parse(arg, CultureInfo.InvariantCulture); break;
                    case "waittitle":
                        // Re-running a line is done by stepping driverIdx back one and setting a
                        // delay, so the same line runs again on a later tick. Here the wait
                        // repeats every 0.5 s with no upper limit until the main menu is a
                        // TitleScreen.
                        if (!(gm.mainMenu is TitleScreen)) { driverIdx--; driverWait = 0.5f; }
                        break;
                    case "newgame": gm.StartNewGame(true); break;
                    case "difficulty":
                        if (gm.query2Menu != null) gm.query2Menu.OnConfirm();
                        break;
                    case "loadslot":
                    {
                        SaveLoadManager.LoadGames();
                        // The slot number must be a valid index into saveGame. An index outside
                        // the array throws and is logged as a driver error, not as an empty slot.
                        int slotN = int.Parse(arg);
                        // LoadGames runs first so that saveGame reflects the files on disk at this
                        // moment, not an earlier read.
                        GameData gdLoad = SaveLoadManager.saveGame[slotN];
                        if (gdLoad == null || gdLoad.deleted) { Log("TEST DRIVER: slot " + slotN + " empty"); break; }
                        gm.StartSavedGame(gdLoad);
                        break;
                    }
                    case "key":
                    {
                        MenuModel mk = TopMenu();
                        if (mk == null) { Log("TEST DRIVER: no menu for key"); break; }
                        if (arg == "up") mk.OnUpKey();
                        else if (arg == "down") mk.OnDownKey();
                        else if (arg == "left") mk.OnLeftKey();
                        else if (arg == "right") mk.OnRightKey();
                        else if (arg == "confirm") mk.OnConfirm();
                        else if (arg == "cancel") mk.OnCancel();
                        break;
                    }
                    case "openmenu":
                        if (gm.dungeon != null || gm.worldMap != null) gm.OpenMainMenu();
                        break;
                    case "closemenu": gm.ResumePausedGame(); break;
                    case "scan": DoScan(); break;
                    case "pos": DoPosition(); break;
                    case "party": DoParty(-1); break;
                    case "money": DoMoney(); break;
                    case "quests": DoQuests(); break;
                    case "chest":
                        if (gm.dungeon != null)
                            foreach (DungeonInstance.ChestInstance ci in gm.dungeon.chestInstances)
                                if (!gm.dungeon.IsChestOpen(ci)) { CallPriv(gm.dungeon, "OpenChest", ci); break; }
                        break;
                    case "talk":
                        // start the script of the first NPC that has one
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                            foreach (NpcInstance ni in gm.dungeon.npcInstances)
                                if (ni.mapDef != null && ni.mapDef.script != null && ni.def.category != NpcLibrary.NpcCategory.MapObject)
                                { gm.dungeon.currentScript = ni.mapDef.script; gm.dungeon.currentScriptCommandIndex = 0; gm.dungeon.currentScript.commands[0].Start(gm.dungeon, gm.dungeon); break; }
                        break;
                    case "advance":
                    {
                        DungeonInstance d = gm.dungeon;
                        // MessageTimer is set to 20 before Confirm is sent, so a message that only
                        // accepts input after a delay acts on the key at once.
                        if (d != null && d.currentScript != null) { d.MessageTimer = 20f; d.currentScript.commands[d.currentScriptCommandIndex].OnKey("Confirm", d, d); }
                        else if (d != null && d.mode == DungeonInstance.DungeonModes.Message) { d.messageText = null; d.messageIconIndex = -1; d.mode = DungeonInstance.DungeonModes.Exploring; }
                        break;
                    }
                    case "slots":
                        SaveLoadManager.LoadGames();
                        // Slots 0 to 31 are listed. If saveGame has fewer than 32 entries the loop
                        // throws at the end, but every slot before that has already been logged.
                        for (int s = 0; s < 32; s++)
                            if (SaveLoadManager.saveGame[s] != null) Log("TEST DRIVER slot: " + SlotLine(s));
                        break;
                    case "combatinfo":
                    {
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            CombatController cc = gm.dungeon.combatController;
                            Log("TEST DRIVER combat: active=" + cc.active + " state=" + cc.state + " menuState=" + cc.menuState + " items=" + cc.menuItems.Count + " sel=" + cc.menuSelection
                                + " menuLocked=" + cc.menuLocked + " commandsLocked=" + cc.commandsLocked + " mode=" + gm.dungeon.mode
                                + " groups=" + gm.dungeon.monsterGroupInstances.Count);
                        }
                        break;
                    }
                    case "unlockmenu":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        { gm.dungeon.combatController.menuLocked = false; gm.dungeon.combatController.commandsLocked = false; gm.gameData.combatMenuDisabled = false; }
                        break;
                    case "startcombat":
                    {
                        // An empty argument means group 0.
                        int gi = arg.Length > 0 ? int.Parse(arg) : 0;
                        if (gm.dungeon != null && gm.dungeon.monsterGroupInstances.Count > gi)
                            gm.dungeon.StartPreCombat(gm.dungeon.monsterGroupInstances[gi], null);
                        else Log("TEST DRIVER: no monster group " + gi + " here");
                        break;
                    }
                    case "combatmenu":
                        if (gm.dungeon != null && gm.dungeon.combatController != null && gm.dungeon.combatController.active)
                            CallPriv(gm.dungeon.combatController, "StartCombatMenu");
                        else Log("TEST DRIVER: combat not active");
                        break;
                    case "combatforce":
                    {
                        if (gm.dungeon != null && gm.dungeon.combatController != null && gm.dungeon.combatController.active)
                        {
                            CombatController cc = gm.dungeon.combatController;
                            int alive = 0; foreach (NpcInstance n in cc.npcs) if (n.hp > 0) alive++;
                            Log("TEST DRIVER combat diag: monsters alive " + alive + " of " + cc.npcs.Count
                                + ", party0 inCombat=" + gm.gameData.party[0].IsInCombat() + " state=" + gm.gameData.party[0].combatState);
                            // Forcing the combat state, the main menu and a stopped clock brings
                            // up the turn menu no matter what the controller was doing. Only the
                            // diagnostic log reads the current state.
                            cc.state = CombatController.States.Combat;
                            cc.menuState = CombatController.MenuStates.Main;
                            cc.menuSelection = 0; cc.menuTop = 0;
                            cc.clockRunning = false;
                        }
                        break;
                    }
                    case "shop":
                        // open a ShopMenu directly for the named shop of the shop library
                        gm.mainMenu = new ShopMenu(gm, () => gm.mainMenu = null, ShopLibrary.Lib[arg]);
                        break;
                    case "testquery": gm.ShowQuery(() => gm.queryMenu = null, () => gm.queryMenu = null, "Test question: do you want to continue?", "Yes", "No"); break;
                    case "testbigquery": gm.ShowBigQuery(() => gm.queryMenu = null, () => gm.queryMenu = null, "Test big question line one", "line two", "First option", "Second option", true, () => gm.queryMenu = null); break;
                    case "postcombat":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            CombatController cc = gm.dungeon.combatController;
                            cc.postCombatMessages.Clear();
                            cc.postCombatMessages.Add(new CombatController.PostCombatMessage { text = "Test: Gio reached level 2!" });
                            cc.postCombatMessages.Add(new CombatController.PostCombatMessage { text = "Test: Earned 12 XP and 3 USD." });
                            cc.currentPostCombatMessage = 0;
                            gm.dungeon.mode = DungeonInstance.DungeonModes.PostCombat;
                        }
                        break;
                    case "postnext": if (gm.dungeon != null && gm.dungeon.combatController != null) gm.dungeon.combatController.currentPostCombatMessage++; break;
                    case "endcombat": if (gm.dungeon != null) gm.dungeon.mode = DungeonInstance.DungeonModes.Exploring; break;
                    case "combatsel":
                        if (gm.dungeon != null && gm.dungeon.combatController != null) gm.dungeon.combatController.menuSelection = int.Parse(arg);
                        break;
                    case "examine":
                    {
                        // start the script of the n-th confirm-required hotspot (n = arg, counted from 0)
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                        {
                            int wantIdx = int.Parse(arg), cand = 0;
                            foreach (DungeonMap.Hotspot hs in gm.dungeon.map.hotspots)
                            {
                                if (!hs.confirmRequired) continue;
                                // cand counts only confirm-required hotspots, so "examine 1" means
                                // the second such hotspot, not the second hotspot in the list. An
                                // index past the last one does nothing.
                                if (cand++ != wantIdx) continue;
                                gm.dungeon.currentScript = hs.script; gm.dungeon.currentScriptCommandIndex = 0;
                                hs.script.commands[0].Start(gm.dungeon, gm.dungeon);
                                break;
                            }
                        }
                        break;
                    }
                    case "gotoexit":
                        // move the player onto the first exit hotspot that needs no confirm and no direction
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                            foreach (DungeonMap.Hotspot hs in gm.dungeon.map.hotspots)
                            {
                                // Every hotspot is classified in turn until the first qualifying
                                // exit is found, so the cost grows with how many hotspots come
                                // before it.
                                HsInfo iX = new HsInfo(); Classify(hs.script, iX, 0, new List<KeyValuePair<IfCommand, bool>>()); FinishClassify(iX);
                                if (iX.exitLabel == null || hs.confirmRequired || hs.directionRequired != Direction.None) continue;
                                CharacterInstance pc = gm.dungeon.GetPlayerCharacter();
                                // The player is placed at the centre of the hotspot rectangle so
                                // that the next movement check falls inside it. The velocity is
                                // left as it is.
                                pc.pos = new UnityEngine.Vector2(hs.rect.center.x, hs.rect.center.y);
                                Log("TEST DRIVER: moved to exit '" + iX.exitLabel + "'");
                                break;
                            }
                        break;
                    case "wtalk":
                        // talk to the first world map NPC that has messages
                        if (gm.worldMap != null)
                            foreach (WorldMapInstance.NpcInstance wn in gm.worldMap.npcInstances)
                                if (wn.messageBlocks != null && wn.messageBlocks.Count > 0)
                                { CallPriv(gm.worldMap, "StartTalkToNpc", wn); break; }
                        break;
                    case "wadvance":
                        if (gm.worldMap != null && gm.worldMap.mode == WorldMapInstance.WorldMapModes.Talking)
                        { gm.worldMap.talkMessageIndex++; if (gm.worldMap.talkMessageIndex >= gm.worldMap.talkMessages.Count) gm.worldMap.mode = WorldMapInstance.WorldMapModes.Moving; }
                        break;
                    case "nav":
                    {
                        string[] na = arg.Split(' ');
                        switch (na[0])
                        {
                            case "next": NavStep(1); break;
                            case "prev": NavStep(-1); break;
                            case "catnext": NavCategory(1); break;
                            case "catprev": NavCategory(-1); break;
                            case "read": NavRead(); break;
                            case "walk": NavWalk(); break;
                            case "list": DoScan(); break;
                            case "cat":
                                // navCat must be a valid index into CatNames. A bad value can
                                // still pass NavEnsure but then throws at the log line.
                                navCat = int.Parse(na[1]);
                                NavEnsure(true);
                                // Clearing the selection makes the next "nav next" start from the
                                // first entry of the new category.
                                navIdx = -1; navSelKey = null;
                                Log("TEST DRIVER nav category " + CatNames[navCat] + " count " + navList.Count);
                                break;
                            case "select":
                            {
                                // Substring(7) removes the leading "select " (six letters and a
                                // space) from the whole argument, so the text may contain spaces.
                                // "nav select" with nothing after it throws.
                                string want = arg.Substring(7).ToLowerInvariant();
                                NavEnsure(true);
                                for (int ix = 0; ix < navList.Count; ix++)
                                    if (navList[ix].label.ToLowerInvariant().Contains(want))
                                    { navIdx = ix; navSelKey = navList[ix].key; Log("TEST DRIVER selected " + navList[ix].label); break; }
                                break;
                            }
                        }
                        break;
                    }
                    case "waitwalk":
                        // re-run the line until the walker stops, up to 120 s
                        if (walk != null && driverWalkWait < 120f) { driverIdx--; driverWait = 0.25f; driverWalkWait += 0.25f; }
                        else { driverWalkWait = 0f; Log("TEST DRIVER walk finished (walk active=" + (walk != null) + ")"); }
                        break;
                    case "waitexplore":
                        // hold until the dungeon is in exploring mode with no script running and the screen
                        // not faded. Up to 120 s.
                        if ((gm.dungeon == null || gm.dungeon.currentScript != null || gm.dungeon.mode != DungeonInstance.DungeonModes.Exploring || gm.fader.IsFaded()) && driverExploreWait < 120f)
                        { driverIdx--; driverWait = 0.5f; driverExploreWait += 0.5f; }
                        else { Log("TEST DRIVER explore ready after " + driverExploreWait + " s"); driverExploreWait = 0f; }
                        break;
                    case "axis":
                    {
                        string[] aa = arg.Split(' ');
                        testH = float.Parse(aa[0], CultureInfo.InvariantCulture);
                        testV = float.Parse(aa[1], CultureInfo.InvariantCulture);
                        // The axis override lasts the given number of real seconds from now. For
                        // example "axis 1 0 2" holds right for 2 s.
                        testAxisUntil = Time.realtimeSinceStartup + float.Parse(aa[2], CultureInfo.InvariantCulture);
                        break;
                    }
                    case "logpos":
                    {
                        int tx, ty; Direction fa; PlayerTile(out tx, out ty, out fa);
                        string extra = string.Empty;
                        if (gm.dungeon != null)
                        {
                            CharacterInstance pcp = gm.dungeon.GetPlayerCharacter();
                            extra = " px " + pcp.pos.x.ToString("0.0") + "," + pcp.pos.y.ToString("0.0")
                                  + " vel " + pcp.velocity.x.ToString("0.0") + "," + pcp.velocity.y.ToString("0.0")
                                  + " mode " + gm.dungeon.mode + " script " + (gm.dungeon.currentScript != null) + " menu " + (TopMenu() != null) + " faded " + gm.fader.IsFaded();
                        }
                        Log("TEST DRIVER POS tile x " + tx + " y " + ty + " facing " + fa + extra);
                        break;
                    }
                    case "tp":
                        // teleport the player to a tile (pixel = tile*16 + 8, y negated)
                        if (gm.dungeon != null)
                        {
                            string[] tt = arg.Split(' ');
                            CharacterInstance pcp = gm.dungeon.GetPlayerCharacter();
                            // The y axis points down as tiles increase, and 8 is half of a 16
                            // pixel tile, which gives the tile centre. For example tile 3,2
                            // becomes pixel 56,-40.
                            pcp.pos = new UnityEngine.Vector2(int.Parse(tt[0]) * 16 + 8, -(int.Parse(tt[1]) * 16 + 8));
                            pcp.velocity = UnityEngine.Vector2.zero;
                            Log("TEST DRIVER: teleported to tile " + tt[0] + "," + tt[1]);
                        }
                        break;
                    case "tppix":
                    {
                        string[] tt = arg.Split(' ');
                        if (gm.dungeon != null)
                        {
                            CharacterInstance pcp = gm.dungeon.GetPlayerCharacter();
                            pcp.pos = new UnityEngine.Vector2(float.Parse(tt[0], CultureInfo.InvariantCulture), float.Parse(tt[1], CultureInfo.InvariantCulture));
                            pcp.velocity = UnityEngine.Vector2.zero;
                            Log("TEST DRIVER: teleported to pixel " + arg);
                        }
                        break;
                    }
                    case "startmap":
                    {
                        string[] sm = arg.Split(' ');
                        // The same x, y position is used for all three position arguments. sm[3]
                        // must be an exact Direction name, because Enum.Parse here is
                        // case-sensitive.
                        gm.StartDungeon(sm[0], new UnityEngine.Vector2(float.Parse(sm[1], CultureInfo.InvariantCulture), float.Parse(sm[2], CultureInfo.InvariantCulture)), (Direction)Enum.Parse(typeof(Direction), sm[3]),
                            new UnityEngine.Vector2(float.Parse(sm[1], CultureInfo.InvariantCulture), float.Parse(sm[2], CultureInfo.InvariantCulture)), new UnityEngine.Vector2(float.Parse(sm[1], CultureInfo.InvariantCulture), float.Parse(sm[2], CultureInfo.InvariantCulture)), true, true, false);
                        break;
                    }
                    case "target": DoTarget(); break;
                    case "enemies": DoEnemies(); break;
                    case "beacon": Sfx.beaconOn = arg.Trim() != "off"; Log("TEST DRIVER: beacon " + Sfx.beaconOn); break;
                    case "ccfreeze": if (gm.dungeon != null && gm.dungeon.combatController != null) { gm.dungeon.combatController.enemiesFrozen = arg.Trim() != "off"; Log("TEST DRIVER: enemiesFrozen " + gm.dungeon.combatController.enemiesFrozen); } break;
                    case "settarget":
                    {
                        // settarget <i> sets the fight target; a negative index clears it
                        CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                        CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                        if (cc == null || pc == null) { Log("TEST DRIVER: settarget: no combat"); break; }
                        int ti = int.Parse(arg);
                        // Clearing removes both target and fightTarget. Setting changes only
                        // fightTarget, and an index past the end is ignored without a log line.
                        if (ti < 0) { pc.fightTarget = null; pc.target = null; Log("TEST DRIVER: target cleared"); }
                        else if (ti < cc.npcs.Count) { pc.fightTarget = cc.npcs[ti]; Log("TEST DRIVER: fightTarget = " + cc.npcs[ti].GetCombatName()); }
                        break;
                    }
                    case "tpto":
                    {
                        // tpto <enemy> <dx> <dy>: move the player to the enemy's position offset by dx, dy
                        // tiles of 16 pixels
                        string[] dt = arg.Split(' ');
                        CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                        CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                        if (cc == null || pc == null) break;
                        // The index is not range-checked, so a bad value throws and is logged as a
                        // driver error.
                        NpcInstance n = cc.npcs[int.Parse(dt[0])];
                        // The offsets are added to the enemy's pixel position in whole tiles with
                        // no negation, so dy follows the pixel y axis and not tile rows. For
                        // example "tpto 0 1 0" puts the player 16 px to the right of enemy 0.
                        pc.pos = new UnityEngine.Vector2(n.pos.x + int.Parse(dt[1]) * 16f, n.pos.y + int.Parse(dt[2]) * 16f);
                        // Clearing destinationTile keeps an earlier walk order from pulling the
                        // player away from the new spot.
                        pc.velocity = UnityEngine.Vector2.zero; pc.destinationTile = null;
                        Log("TEST DRIVER: player to " + pc.pos + " (enemy " + dt[0] + " at " + n.pos + ")");
                        break;
                    }
                    case "ccstate":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        {
                            CombatController cc = gm.dungeon.combatController;
                            cc.menuLocked = false; cc.commandsLocked = false; gm.gameData.combatMenuDisabled = false;
                            cc.state = CombatController.States.Combat;
                            // The argument must exactly match a MenuStates name, including case.
                            // Otherwise the parse throws and none of the later fields are set, but
                            // the locks have already been cleared.
                            cc.menuState = (CombatController.MenuStates)Enum.Parse(typeof(CombatController.MenuStates), arg);
                            cc.menuSelection = 0; cc.menuTop = 0; cc.clockRunning = false;
                            Log("TEST DRIVER: combat menu state " + cc.menuState);
                        }
                        break;
                    case "ccrealtime":
                        if (gm.dungeon != null && gm.dungeon.combatController != null)
                        { gm.dungeon.combatController.state = CombatController.States.None; gm.dungeon.combatController.menuState = CombatController.MenuStates.Main; gm.dungeon.combatController.clockRunning = true; Log("TEST DRIVER: back to real time"); }
                        break;
                    case "killenemy":
                    {
                        // set an enemy's hp to 0 in memory
                        CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                        if (cc != null)
                        {
                            int ki = int.Parse(arg);
                            // Only hp changes. Whether the enemy is counted as dead is left to the
                            // controller's own checks.
                            if (ki >= 0 && ki < cc.npcs.Count) { cc.npcs[ki].hp = 0; Log("TEST DRIVER: enemy " + ki + " hp set 0 (memory only)"); }
                        }
                        break;
                    }
                    case "combatdump":
                    {
                        CombatController cc = gm.dungeon == null ? null : gm.dungeon.combatController;
                        CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                        if (cc == null || pc == null) { Log("TEST DRIVER combatdump: none"); break; }
                        Log("TEST DRIVER combatdump: player " + pc.GetCombatName() + " pos " + pc.pos + " state " + cc.state + " mode " + gm.dungeon.mode
                            + " target " + (pc.target == null ? "none" : pc.target.GetCombatName())
                            + " fightTarget " + (pc.fightTarget == null ? "none" : pc.fightTarget.GetCombatName()));
                        for (int i = 0; i < cc.npcs.Count; i++)
                            Log("TEST DRIVER combatdump: enemy " + i + " " + cc.npcs[i].GetCombatName() + " pos " + cc.npcs[i].pos
                                + " hp " + cc.npcs[i].hp + "/" + cc.npcs[i].GetMaxHP() + " state " + cc.npcs[i].combatState);
                        break;
                    }
                    case "sfxplay":
                        // Play gets 0.8 volume, 0 pan and pitch 1. Its return value is logged as
                        // it comes back.
                        Log("TEST DRIVER: sfxplay " + arg + " -> " + Sfx.Play(arg, 0.8f, 0f, 1f) + ", sources playing " + Sfx.Playing());
                        break;
                    case "sfxstats":
                        Log("TEST DRIVER SFX: loaded " + Sfx.loaded + " failed " + Sfx.failed + " played " + Sfx.played + " (steps " + Sfx.stepsPlayed + ", bumps " + Sfx.bumpsPlayed + ") bump events " + bumpEvents + " sounds " + bumpSounds + " spoken " + bumpSpoken + " step jumps ignored " + stepJumps + " beacons " + Sfx.beaconsPlayed
                            + " sources playing " + Sfx.Playing() + " listeners " + FindObjectsOfType<AudioListener>().Length + " listenerVolume " + AudioListener.volume + " paused " + AudioListener.pause);
                        break;
                    case "itemcount":
                        Log("TEST DRIVER item '" + arg + "' count " + gm.gameData.GetItemCount(arg));
                        break;
                    case "examinefind":
                    {
                        // start the confirm hotspot whose first message contains the argument
                        if (gm.dungeon != null && gm.dungeon.currentScript == null)
                            foreach (DungeonMap.Hotspot hs in gm.dungeon.map.hotspots)
                            {
                                string m0 = FirstMessage(hs.script, 0);
                                if (hs.confirmRequired && m0 != null && m0.ToLowerInvariant().Contains(arg.ToLowerInvariant()))
                                { gm.dungeon.currentScript = hs.script; gm.dungeon.currentScriptCommandIndex = 0; hs.script.commands[0].Start(gm.dungeon, gm.dungeon); Log("TEST DRIVER: examined hotspot '" + m0 + "'"); break; }
                            }
                        break;
                    }
                    case "wbumpsetup":
                    {
                        // put the world map avatar, facing east, on the nearest free tile whose east
                        // neighbour is an obstacle
                        if (gm.worldMap != null)
                        {
                            WorldMapInstance wm = gm.worldMap; GameData gdw = gm.gameData;
                            int cx = gdw.currentWorldMapTileX, cy = gdw.currentWorldMapTileY;
                            bool placed = false;
                            // Rings of growing Chebyshev radius are searched up to 39 tiles out,
                            // so nearer tiles are tried first. Radius 0 is the current tile
                            // itself.
                            for (int r = 0; r < 40 && !placed; r++)
                            for (int dxx = -r; dxx <= r && !placed; dxx++)
                            for (int dyy = -r; dyy <= r && !placed; dyy++)
                            {
                                // Only cells on the edge of the ring are checked, so each tile is
                                // looked at once across all radii.
                                if (Math.Max(Math.Abs(dxx), Math.Abs(dyy)) != r) continue;
                                int tx = cx + dxx, ty = cy + dyy;
                                if (wm.def.IsOutOfBounds(tx, ty) || wm.def.IsObstacle(tx, ty)) continue;
                                // The east neighbour must be inside the map and blocked. A tile at
                                // the map edge is skipped even if it is free.
                                if (wm.def.IsOutOfBounds(tx + 1, ty) || !wm.def.IsObstacle(tx + 1, ty)) continue;
                                // Only the saved tile and direction are written. If no tile
                                // qualifies within the range, nothing changes and nothing is
                                // logged.
                                gdw.currentWorldMapTileX = tx; gdw.currentWorldMapTileY = ty; gdw.currentWorldMapDirection = Direction.East;
                                placed = true;
                                Log("TEST DRIVER: world tile " + tx + "," + ty + " (" + SpriteAt(wm.def.tileSprites, tx, ty) + ") has blocked east neighbour " + SpriteAt(wm.def.tileSprites, tx + 1, ty));
                            }
                        }
                        break;
                    }
                    case "joys":
                        LogControllers();
                        break;
                    case "log": Log("TEST DRIVER note: " + arg); break;
                    case "quit": Log("TEST DRIVER: quitting"); Application.Quit(); break;
                    default: Log("TEST DRIVER: unknown command " + cmd); break;
                }
            }
            catch (Exception ex) { Log("TEST DRIVER ERROR " + cmd + ": " + ex); }
        }
        #endregion
    }
}
