using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GeoMythicaAccess;

public partial class Plugin
{
    static string Describe(MenuModel m, bool opening)
    {
        string cur = null, kind = null;
        if (m is TitleScreen ts) { kind = "Title screen"; cur = Pretty(ts.mainSelection.ToString()); }
        else if (m is MainMenu mm)
        {
            kind = openedFromWorld ? "Main menu. Money " + AllMoney() : "Main menu";
            if (mm.state == MainMenu.States.CharacterSelect)
                cur = Pretty(mm.mainSelection.ToString()) + ". Choose character. " + CharLine(gm.gameData.party[mm.characterSelection]);
            else cur = Pretty(mm.mainSelection.ToString());
        }
        else if (m is ItemMenu im)
        {
            kind = "Items";
            // Selection is clamped to 0..2 so an out-of-range value from the game still picks one
            // of the three tab names instead of throwing.
            if (im.state == ItemMenu.States.TopMenu) cur = new[] { "Item tab", "Sort tab", "Currencies tab" }[Math.Max(0, Math.Min(2, im.topMenuSelection))];
            else
            {
                var slot = im.GetSelectedInventorySlot(); var def = im.GetSelectedItemDefinition();
                if (slot == null || def == null) cur = "No items";
                else
                {
                    // Absolute list position is scroll offset plus on-screen row, compared with
                    // the remembered row to tell whether the cursor is still on the picked-up
                    // item.
                    var idx = GetF(im, "topIndex", 0) + im.itemSelection;
                    cur = slot.name + ", quantity " + slot.quantity + ", " + TypeName(def.GetTypeName()) + ". " + def.GetDescription();
                    if (im.state == ItemMenu.States.SelectingSwap)
                        cur = idx == im.prevItemSelection ? "Picked up " + slot.name + ". Move to another item and confirm to swap, or confirm again to use. " + def.GetDescription() : "Swap with " + slot.name + ", quantity " + slot.quantity;
                }
            }
        }
        else if (m is ShopMenu sh)
        {
            kind = "Shop";
            if (sh.state == ShopMenu.States.Menu) cur = sh.isBuy ? "Buy" : "Sell";
            else
            {
                var item = sh.GetSelectedItemName(); var def = sh.GetSelectedItemDefinition();
                if (item == null || def == null) cur = sh.isBuy ? "Nothing for sale" : "Nothing to sell";
                else
                {
                    var shop = GetF<ShopLibrary.Definition>(sh, "shopDefinition", null);
                    decimal price = 0; string cur2 = "USD";
                    // Without a shop definition the price stays 0 in the default currency, so the
                    // line is still spoken.
                    if (shop != null) { cur2 = shop.currency; price = def.GetCost(shop.currency, sh.isBuy ? shop.buyMultiplier : shop.sellMultiplier); }
                    int have = gm.gameData.GetItemCount(item);
                    if (sh.state == ShopMenu.States.SelectQuantity)
                    {
                        var qty = GetF(sh, "selectedQuantity", 1);
                        // Total is unit price times quantity, e.g. 12.5 at quantity 4 gives 50.
                        cur = (sh.isBuy ? "Buy " : "Sell ") + qty + " " + item + ", total " + Money(cur2, price * qty);
                    }
                    else cur = item + ", " + (sh.isBuy ? "price " : "sells for ") + Money(cur2, price) + ", you have " + have + ". " + def.GetDescription();
                }
            }
        }
        else if (m is QueryMenu qm) { kind = GetF(qm, "query", string.Empty); cur = qm.yesSelected ? GetF(qm, "yes", "Yes") : GetF(qm, "no", "No"); }
        else if (m is BigQueryMenu bq) { kind = GetF(bq, "queryLine1", string.Empty) + ". " + GetF(bq, "queryLine2", string.Empty); cur = bq.option1Selected ? GetF(bq, "option1", string.Empty) : GetF(bq, "option2", string.Empty); }
        else if (m is SystemMenu sysm) { kind = "System menu"; cur = Pretty(sysm.selection.ToString()); }
        else if (m is SaveGameMenu sg) { kind = "Save game"; cur = SlotLine(GetF(sg, "topIndex", 0) + sg.gameSelection); }
        else if (m is LoadGameMenu lg)
        {
            kind = "Load game";
            if (GetF(lg, "choosingMode", false)) cur = "Mode " + lg.state.ToString().ToLowerInvariant() + ". Left and right change mode, confirm to pick slots";
            else cur = lg.state.ToString().ToLowerInvariant() + ", " + SlotLine(GetF(lg, "topIndex", 0) + lg.gameSelection);
        }
        else if (m is DifficultyMenu dm) { kind = "Select a difficulty"; var s = dm.selection; cur = s == 0 ? "Recommended. Pick this one." : s == 1 ? "Hard for no reason. Monsters hit harder. For crazy people." : "Ridiculously easy. You can't die at all."; }
        else if (m is ItemCharacterMenu icm) { kind = "Use on which character"; var c = icm.selection < 0 || icm.selection >= 3 ? null : gm.gameData.party[icm.selection]; cur = c == null ? "nobody" : CharLine(c); }
        else if (m is NewSkillMenu nsm) { kind = nsm.character.def.displayName + " learned " + nsm.spell.name; cur = nsm.spell.description; }
        else if (m is EquipMenu em)
        {
            var slots = new[] { "Weapon", "Head", "Wrist", "Accessory one", "Accessory two" };
            kind = "Equip " + (em.character == null ? string.Empty : em.character.def.displayName);
            if (em.state == EquipMenu.States.TopMenu) cur = new[] { "Equip tab", "Clear tab", "Optimize tab" }[Math.Max(0, Math.Min(2, em.topMenuSelection))];
            else if (em.state == EquipMenu.States.SelectTarget) { var si = Math.Max(0, Math.Min(4, em.slotSelection)); var en = em.GetEquippedItemName(si); cur = slots[si] + ": " + (!string.IsNullOrEmpty(en) ? en : "empty"); try { if (!string.IsNullOrEmpty(en)) cur += ". " + InventoryLibrary.Lib[en].GetDescription(); } catch { } }
            else { var slot = em.GetSelectedInventorySlot(); var def = em.GetSelectedItemDefinition(); cur = slots[Math.Max(0, Math.Min(4, em.slotSelection))] + ", choose: " + (slot != null ? slot.name + ", quantity " + slot.quantity + ". " + def.GetDescription() : "nothing available"); }
        }
        else if (m is SkillsMenu sk)
        {
            var ch = GetF<CharacterInstance>(sk, "character", null);
            kind = "Skills " + (ch == null ? string.Empty : ch.def.displayName);
            if (sk.state == SkillsMenu.States.TopMenu) cur = new[] { "Skills tab", "Hotkeys tab" }[Math.Max(0, Math.Min(1, sk.topMenuSelection))];
            else if (sk.state == SkillsMenu.States.HotkeyCommand) cur = "Hotkey slot " + (sk.commandSelection + 1);
            else { var sn = sk.GetSelectedSkillName(); cur = sn ?? "No skills"; try { if (sn != null) cur += ". " + SpellLibrary.Lib[sn].GetDescription(ch); } catch { } if (sk.state == SkillsMenu.States.SelectingSwap) cur = "Picked a skill to move. " + cur; }
        }
        else if (m is QuestsMenu qsm)
        {
            kind = "Quests";
            var qi = GetF(qsm, "topIndex", 0) + qsm.itemSelection;
            var vq = GetF(qsm, "viewedQuestIndex", -1);
            if (qi < 0 || qi >= gm.gameData.quests.Count) cur = "No quests";
            else cur = gm.gameData.quests[qi].name + (vq != qi ? string.Empty : ". " + gm.gameData.quests[qi].description);
        }
        else if (m is TextCrawlMenu) return string.Empty;
        else return null;
        if (opening) return kind + (!string.IsNullOrEmpty(cur) ? ". " + cur : string.Empty);
        // Speaks only the highlighted entry once a menu is already open; both branches of the
        // conditional yield the same text, so the menu kind is said only on opening.
        return (m is QueryMenu || m is BigQueryMenu || m is SaveGameMenu || m is LoadGameMenu || m is DifficultyMenu) ? cur : cur;
    }

    /// <summary>
    /// Maps the game's five-letter type codes to spoken words; any other code is just lowercased.
    /// </summary>
    static string TypeName(string t) => t switch { "ACSRY" => "accessory", "SCRLL" => "scroll", "COLLR" => "collar", "QUEST" => "quest item", _ => t.ToLowerInvariant() };

    static string SlotLine(int slot)
    {
        try
        {
            // Only slots 0..31 are read from saves; outside that only the one-based slot number is
            // spoken.
            if (slot < 0 || slot >= 32) return "slot " + (slot + 1);
            var gd = SaveLoadManager.saveGame[slot];
            if (gd == null || gd.deleted) return "slot " + (slot + 1) + ", empty";
            var ch = gd.GetCharacterByDefaultName("Gio");
            // Hours are the total truncated, minutes the remainder, e.g. 26.5 hours reads "26
            // hours 30 minutes".
            return "slot " + (slot + 1) + ", " + gd.currentLocationName + ", play time " + (int)gd.playTime.TotalHours + " hours " + gd.playTime.Minutes + " minutes, level " + (ch == null ? 0 : ch.level);
        }
        catch (Exception e) { LogOnce("SlotLine", e.Message); return "slot " + (slot + 1); }
    }

    static MenuModel TopMenu()
    {
        if (gm == null) return null;
        // The second query menu sits above the first, which sits above the main menu; this order
        // picks the one the player is interacting with.
        return gm.query2Menu != null ? gm.query2Menu : (gm.queryMenu != null ? gm.queryMenu : gm.mainMenu);
    }

    void PollMenus()
    {
        var top = TopMenu();
        // Menu changes are detected by reference, so replacing one menu object with another of the
        // same type still counts as a new menu.
        if (!ReferenceEquals(top, lastTop))
        {
            // Records whether this menu came up from no menu at all; Describe uses it to add money
            // to the main menu heading only when entered from play.
            openedFromWorld = lastTop == null;
            lastTop = top;
            // A pending cursor update belongs to the old menu and is dropped here so it cannot be
            // spoken over the new one.
            pendingMenu = null;
            ResetFallback();
            if (top != null)
            {
                var name = top.GetType().Name;
                // When a hook has already spoken this menu, it is consumed here (cleared) so the
                // open is not announced twice.
                if (ReferenceEquals(announcedMenu, top)) { announcedMenu = null; Log("menu open " + name + " (announced by hook)"); }
                else
                {
                    var text = Describe(top, true);
                    // Describe returns null for menu types it does not know; these are logged once
                    // and left to the screen-text fallback.
                    if (text == null) LogOnce("unsupported menu " + name, "unsupported menu class " + name + " (using screen-text fallback)");
                    else { Log("menu open " + name); if (text.Length > 0) Speak(text, true, "menu"); }
                }
            }
        }
        else if (pendingMenu != null)
        {
            var pm = pendingMenu;
            pendingMenu = null;
            // Only speaks if the menu that queued the update is still on top; an update for a menu
            // closed in the meantime is discarded.
            if (ReferenceEquals(pm, top))
            {
                var t = Describe(pm, false);
                if (t != null && t.Length > 0) Speak(t, true, "menu");
            }
        }
    }

    void PollWorld()
    {
        if (gm == null) return;
        var wm = gm.worldMap;
        if (wm != null)
        {
            if (wm.mode == WorldMapInstance.WorldMapModes.Talk)
            {
                var ix = wm.talkMessageIndex;
                if (ix != lastTalkIdx)
                {
                    lastTalkIdx = ix;
                    if (ix >= 0 && ix < wm.talkMessages.Count) { Log("world talk message " + ix); Say(wm.talkMessages[ix], "dialogue:worldtalk"); }
                }
            }
            else lastTalkIdx = -1;

            var tx = gm.gameData.currentWorldMapTileX; var ty = gm.gameData.currentWorldMapTileY;
            // Moving to another tile forgets the last location message, so the same message is
            // spoken again when re-entered after leaving.
            if (tx != lastTx || ty != lastTy) { lastTx = tx; lastTy = ty; lastLocMsg = null; }
            var msg = wm.messageText;
            if (!string.IsNullOrEmpty(msg) && msg != lastLocMsg) { lastLocMsg = msg; Speak(msg, false, "location"); }
        }
        else { lastTalkIdx = -1; lastLocMsg = null; }

        var d = gm.dungeon;
        if (d == null)
        {
            // Leaving the dungeon resets all combat tracking so the next combat or post-combat
            // screen starts fresh and is announced.
            lastPostIdx = -1;
            lastCombatKey = string.Empty; lastMode = 0;
            return;
        }
        if (d.mode != lastMode)
        {
            Log("dungeon mode " + lastMode + " -> " + d.mode);
            if (d.mode == DungeonInstance.DungeonModes.Combat) Speak("Combat", false, "combat");
            else if (d.mode == DungeonInstance.DungeonModes.PartyDefeated) Speak("The party was defeated", false, "combat");
            else if (d.mode == DungeonInstance.DungeonModes.Fleeing) Speak("Fleeing", false, "combat");
            else if (d.mode == DungeonInstance.DungeonModes.PostCombat) Speak("Combat over", false, "combat");
            lastMode = d.mode;
        }
        var cc = d.combatController;
        if (d.mode == DungeonInstance.DungeonModes.PostCombat && cc != null)
        {
            var pi = cc.currentPostCombatMessage;
            if (pi != lastPostIdx)
            {
                lastPostIdx = pi;
                // Index is bounds-checked because the game may set it past the message list, for
                // example after the last message.
                if (pi >= 0 && pi < cc.postCombatMessages.Count) { Log("post combat message " + pi); Say(cc.postCombatMessages[pi].text, "dialogue:postcombat"); }
            }
        }
        else lastPostIdx = -1;
        if (cc != null && cc.active)
        {
            if (cc.state == CombatController.States.CommandMenu)
            {
                // Key combines menu state, absolute row (scroll offset plus selection) and item
                // count, so scrolling, moving the cursor or a list changing length each trigger
                // new speech.
                var key = cc.menuState + "|" + (cc.menuTop + cc.menuSelection) + "|" + cc.menuItems.Count;
                var opening = lastCombatState != CombatController.States.CommandMenu;
                // Prefixing "open|" makes the first poll after entering the command menu always
                // differ from the stored key, so the current entry is announced even if it matches
                // what was highlighted last time.
                if (opening) key = "open|" + key;
                if (key != lastCombatKey)
                {
                    // True when the previous key came from a different menu state, so the state
                    // name is spoken as a prefix; despite its name it marks a change of menu, not
                    // the same menu.
                    var sameMenu = !lastCombatKey.StartsWith(cc.menuState + "|") && !lastCombatKey.StartsWith("open|" + cc.menuState + "|");
                    lastCombatKey = key;
                    var idx = cc.menuTop + cc.menuSelection;
                    if (idx >= 0 && idx < cc.menuItems.Count)
                    {
                        var it = cc.menuItems[idx];
                        var text = it.text + (it.gray ? ", unavailable" : string.Empty);
                        if (it.tag is ActorInstance ai) { text += TargetRelPart(ai) + ", HP " + ai.hp + " of " + ai.GetMaxHP(); }
                        if (!string.IsNullOrEmpty(it.description)) text += ". " + it.description;
                        var pre = !sameMenu ? string.Empty : CombatStateName(cc.menuState) + ". ";
                        if (lastCombatState != CombatController.States.CommandMenu) pre = "Command menu. " + pre;
                        Speak(pre + text, true, "combatmenu");
                    }
                    else if (sameMenu) Speak(CombatStateName(cc.menuState), true, "combatmenu");
                }
            }
            else lastCombatKey = string.Empty;

            // Stored after the menu check so the next poll can tell whether the command menu was
            // just entered; moving it above would make "opening" never true.
            lastCombatState = cc.state;
            if (gm.ui != null && gm.ui.tutorialMessageMenuText != null)
            {
                var tm = gm.ui.tutorialMessageMenuText.text;
                if (!string.IsNullOrEmpty(tm) && tm != lastTutorial)
                {
                    lastTutorial = tm;
                    Log("tutorial text");
                    Speak(tm, false, "dialogue:tutorial");
                }
            }
        }
        else { lastCombatKey = string.Empty; lastCombatState = CombatController.States.None; }
    }

    static string CombatStateName(CombatController.MenuStates s)
    {
        switch (s)
        {
            case CombatController.MenuStates.CommandMenu: return "Commands";
            case CombatController.MenuStates.SelectSkill:
            case CombatController.MenuStates.CheckSkills:
            case CombatController.MenuStates.TargetSkillFriendlies:
                return "Skills";
            case CombatController.MenuStates.SelectItem: return "Items";
            case CombatController.MenuStates.SelectOrder: return "Orders";
            case CombatController.MenuStates.TargetFriendlyForItem: return "Choose target for item";
            case CombatController.MenuStates.TargetFriendlyForSkill: return "Choose target for skill";
            case CombatController.MenuStates.SelectTargetForFight: return "Choose enemy to fight";
            case CombatController.MenuStates.SelectTarget: return "Choose target";
            case CombatController.MenuStates.SelectTileToMoveTo: return "Choose where to move";
            case CombatController.MenuStates.SelectTileToFleeTo: return "Choose where to flee";
            case CombatController.MenuStates.SelectTargetForAnalzye: return "Choose enemy to analyze";
        }
        return s.ToString();
    }

    /// <summary>
    /// The high bit of the async key state means the key is held down right now, regardless of
    /// which window is focused.
    /// </summary>
    static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

    static bool TypingInTextField()
    {
        try
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return false;
            var go = es.currentSelectedGameObject;
            if (go == null) return false;
            return go.GetComponent<UnityEngine.UI.InputField>() != null || go.GetComponent<TMPro.TMP_InputField>() != null;
        }
        catch { return false; }
    }

    void RefreshGameKeys()
    {
        var now = Time.realtimeSinceStartup;
        // Game bindings are re-read at most every 5 seconds to keep the per-frame cost low while
        // still following rebinds.
        if (now - gameKeysTime < 5f) return;
        gameKeysTime = now;
        try
        {
            var s = new HashSet<KeyCode>();
            var cfg = ControlsUtil.GetCurrentControlsConfiguration(true);
            // Collects every keyboard key the game binds, so mod hotkeys can stand down on
            // conflicts.
            if (cfg != null) foreach (var c in cfg.configsByMapId.Values) if (c != null) s.Add(c.keyboardKey);
            gameKeys = s;
        }
        catch (Exception e) { LogOnce("RefreshGameKeys", e.Message); }
    }

    static KeyCode VkToKeyCode(int vk)
    {
        // Letter and digit virtual-key codes run in the same order as Unity's KeyCode values, so
        // an offset maps them directly.
        if (vk >= 0x41 && vk <= 0x5A) return (KeyCode)((int)KeyCode.A + (vk - 0x41));
        if (vk >= 0x30 && vk <= 0x39) return (KeyCode)((int)KeyCode.Alpha0 + (vk - 0x30));
        switch (vk)
        {
            case 0x21: return KeyCode.PageUp;
            case 0x22: return KeyCode.PageDown;
            case 0x23: return KeyCode.End;
            case 0x24: return KeyCode.Home;
        }
        // Keys with no mapping give None, which is assumed never to be in the game's binding set,
        // so they are never blocked.
        return KeyCode.None;
    }

    static bool InCombat()
    {
        if (gm == null || gm.dungeon == null) return false;
        var d = gm.dungeon;
        return d.mode == DungeonInstance.DungeonModes.Combat || (d.combatController != null && d.combatController.active);
    }

    void Hotkeys()
    {
        // While unfocused the held-key state is cleared, so keys held when focus returns are taken
        // as fresh presses.
        if (!Application.isFocused) { keyDown.Clear(); return; }
        hotEdge.Clear();
        foreach (var vk in hotVks)
        {
            var d = Down(vk);
            bool was; keyDown.TryGetValue(vk, out was);
            keyDown[vk] = d;
            // Only the transition from up to down fires a hotkey, so holding a key does not repeat
            // it.
            if (d && !was) hotEdge.Add(vk);
        }
        if (hotEdge.Count == 0) return;
        bool ctrl = Down(0x11), alt = Down(0x12), shift = Down(0x10);
        // Any Ctrl chord is left entirely to the game or other programs.
        if (ctrl) return;
        if (TypingInTextField()) return;
        RefreshGameKeys();
        foreach (var vk in hotEdge)
        {
            bool partyDigit = vk >= 0x31 && vk <= 0x33;
            // With Alt held only G, Q, R and H are handled; other Alt combinations pass through.
            if (alt && vk != 0x47 && vk != 0x51 && vk != 0x52 && vk != 0x48) continue;
            var kc = VkToKeyCode(vk);
            // Digits 1 to 3 bypass the conflict check, since they are only acted on outside menus
            // and combat.
            if (!partyDigit && gameKeys.Contains(kc)) { LogOnce("keyconflict" + vk, "hotkey vk 0x" + vk.ToString("X") + " is bound in the game's controls; mod hotkey disabled"); continue; }
            try { HandleHot(vk, shift); }
            catch (Exception e) { LogOnce("Hot" + vk, e.ToString()); }
        }
    }

    void HandleHot(int vk, bool shift)
    {
        switch (vk)
        {
            case 0x4D: if (shift) DoMoney(); else DoMapName(); break;
            case 0x50: DoPosition(); break;
            case 0x51: DoQuests(); break;
            case 0x52: if (lastSpoken.Length > 0) Speak(lastSpoken, true, "repeat"); break;
            case 0x54: DoTarget(); break;
            case 0x47: DoParty(-1); break;
            case 0x31: case 0x32: case 0x33:
                if (gm == null || gm.gameData == null) break;
                if (TopMenu() != null || InCombat()) break;
                DoParty(vk - 0x31); break;
            case 0x48: Speak(HelpText, true, "help"); break;
            case 0x22: if (shift) NavCategory(1); else NavStep(1); break;
            case 0x21: if (shift) NavCategory(-1); else NavStep(-1); break;
            case 0x24: if (shift) NavWalk(); else NavRead(); break;
            case 0x23: DoScan(); break;
            case 0x59: DoEnemies(); break;
            case 0x43: DoCoords(); break;
            case 0x75: Sfx.stepsOn = !Sfx.stepsOn; Sfx.SaveCfg(); Speak("Footsteps " + (Sfx.stepsOn ? "on" : "off"), true, "sfx"); break;
            // Volume steps by 0.1 and is rounded to one decimal so repeated steps do not drift,
            // then clamped to 0..1; e.g. 0.7 plus 0.1 gives 0.8, spoken as 80 percent.
            case 0x76: case 0x77: Sfx.master = Mathf.Clamp(Mathf.Round((Sfx.master + (vk == 0x77 ? 0.1f : -0.1f)) * 10f) / 10f, 0f, 1f); Sfx.SaveCfg(); Speak("Sound volume " + Mathf.RoundToInt(Sfx.master * 100) + " percent", true, "sfx"); Sfx.Play("step_wood_1", Sfx.stepVol, 0f, 1f); break;
            case 0x42: Sfx.beaconOn = !Sfx.beaconOn; Sfx.SaveCfg(); Speak("Target beacon " + (Sfx.beaconOn ? "on" : "off"), true, "sfx"); break;
            case 0x78: Sfx.speakBumps = !Sfx.speakBumps; Sfx.SaveCfg(); Speak("Naming what you bump into is " + (Sfx.speakBumps ? "on" : "off"), true, "sfx"); break;
        }
    }

    void DoCoords()
    {
        try
        {
            if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
            int c, r; Direction d;
            if (!PlayerTile(out c, out r, out d)) { Speak("Not in a game", true, "hotkey"); return; }
            Speak("x " + c + ", y " + r + ", facing " + DirName(d), true, "hotkey");
        }
        catch (Exception e) { LogOnce("DoCoords", e.ToString()); }
    }

    void DoMapName()
    {
        try
        {
            if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
            if (gm.dungeon != null) Speak(gm.dungeon.map.displayName, true, "hotkey");
            else if (gm.worldMap != null) Speak(gm.worldMap.def.displayName + ", world map", true, "hotkey");
            else Speak("Not in a game", true, "hotkey");
        }
        catch (Exception e) { LogOnce("DoMapName", e.ToString()); }
    }

    static bool PlayerTile(out int c, out int r, out Direction f)
    {
        // Direction -1 marks no facing, which DirName speaks as "no direction".
        c = r = 0; f = (Direction)(-1);
        if (gm == null || gm.gameData == null) return false;
        if (gm.dungeon != null)
        {
            var pc = gm.dungeon.GetPlayerCharacter();
            if (pc == null) return false;
            c = TileCol(pc.pos.x); r = TileRow(pc.pos.y); f = pc.direction;
            return true;
        }
        if (gm.worldMap != null) { c = gm.gameData.currentWorldMapTileX; r = gm.gameData.currentWorldMapTileY; f = gm.gameData.currentWorldMapDirection; return true; }
        return false;
    }

    void DoPosition()
    {
        try
        {
            if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
            if (gm.dungeon != null)
            {
                var pc = gm.dungeon.GetPlayerCharacter();
                Speak(gm.dungeon.map.displayName + ", x " + TileCol(pc.pos.x) + ", y " + TileRow(pc.pos.y) + ", facing " + DirName(pc.direction), true, "hotkey");
            }
            else if (gm.worldMap != null)
                Speak(gm.worldMap.def.displayName + ", x " + gm.gameData.currentWorldMapTileX + ", y " + gm.gameData.currentWorldMapTileY
                    + ", facing " + DirName(gm.gameData.currentWorldMapDirection)
                    + (gm.gameData.vehicleState == GameData.VehicleStates.AtBeach ? string.Empty : ", on " + gm.gameData.vehicleState.ToString().Replace("On", string.Empty).ToLowerInvariant()), true, "hotkey");
            else Speak("Not in a game", true, "hotkey");
        }
        catch (Exception e) { LogOnce("DoPosition", e.ToString()); }
    }

    void DoMoney()
    {
        try { Speak((gm == null || gm.gameData == null) ? "Not in a game" : "Money " + AllMoney(), true, "hotkey"); }
        catch (Exception e) { LogOnce("DoMoney", e.ToString()); }
    }

    void DoParty(int i)
    {
        try
        {
            if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
            var sb = new StringBuilder();
            for (int n = 0; n < 3; n++)
            {
                // A non-negative index reports one slot only; -1 reports the whole party.
                if (i >= 0 && n != i) continue;
                var c = gm.gameData.party[n];
                // An empty slot is mentioned only when asked for by number; in the full report it
                // is skipped.
                if (c == null) { if (i >= 0) sb.Append("No party member in slot " + (n + 1)); continue; }
                if (sb.Length > 0) sb.Append(". ");
                sb.Append(CharLine(c));
            }
            Speak(sb.ToString(), true, "hotkey");
        }
        catch (Exception e) { LogOnce("DoParty", e.ToString()); }
    }

    void DoQuests()
    {
        try
        {
            if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
            if (gm.gameData.quests.Count == 0) { Speak("No quests", true, "hotkey"); return; }
            var sb = new StringBuilder();
            foreach (var q in gm.gameData.quests) sb.Append(q.name + ". " + q.description + " ");
            Speak(sb.ToString(), true, "hotkey");
        }
        catch (Exception e) { LogOnce("DoQuests", e.ToString()); }
    }

    static string DirName(Direction d)
    {
        switch (d)
        {
            case Direction.North: return "north";
            case Direction.South: return "south";
            case Direction.East: return "east";
            case Direction.West: return "west";
            case Direction.NorthEast: return "northeast";
            case Direction.NorthWest: return "northwest";
            case Direction.SouthEast: return "southeast";
            case Direction.SouthWest: return "southwest";
        }
        return "no direction";
    }

    static int TileCol(float x) { return (int)(x / 16f); }
    /// <summary>
    /// Tiles are 16 units wide, and world y grows upward, so the row is negated to count downward;
    /// e.g. y -40 gives row 2.
    /// </summary>
    static int TileRow(float y) { return -(int)(y / 16f); }

    static string Rel(int dc, int dr)
    {
        if (dc == 0 && dr == 0) return "here";
        var parts = new List<string>();
        if (dc != 0) parts.Add(Math.Abs(dc) + (dc > 0 ? " east" : " west"));
        // Positive row offsets are south because rows increase downward.
        if (dr != 0) parts.Add(Math.Abs(dr) + (dr > 0 ? " south" : " north"));
        return string.Join(" ", parts.ToArray());
    }

    static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

    static void AddEnt(List<Ent> list, string cat, string label, bool solid, int c0, int r0, int c1, int r1)
    {
        var e = new Ent();
        e.cat = cat; e.label = label; e.solid = solid;
        // Corners are normalised so c0 and r0 are always the smaller values, whatever order they
        // are passed in.
        e.c0 = Math.Min(c0, c1); e.c1 = Math.Max(c0, c1); e.r0 = Math.Min(r0, r1); e.r1 = Math.Max(r0, r1);
        // The key joins category, label and the normalised rectangle, so the same thing given in
        // swapped corner order gets the same key.
        e.key = cat + "|" + label + "|" + e.c0 + "," + e.r0 + "," + e.c1 + "," + e.r1;
        list.Add(e);
    }
}
