/*
 * Turns the game's menus, world map, dungeon and combat state into spoken text, and runs the mod's
 * own hotkeys. PollMenus asks TopMenu for the topmost menu, compares it with lastTop, and speaks
 * Describe(top, true) when the menu changes; when pendingMenu still matches the top menu, it
 * speaks the item line from Describe(top, false). PollWorld keeps a last-seen value for talk and
 * post-combat message indexes, tile position, location text, dungeon mode, the combat menu cursor
 * and tutorial text, and speaks only when one of them changes. Hotkeys detects new key presses
 * through GetAsyncKeyState, filters them, and passes each one to HandleHot. Because these methods
 * compare against state kept from earlier calls, they only work when called over and over.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Rewired;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the spoken line for a menu from its live selection state. Returns null for a menu
        /// class it does not handle, which PollMenus treats as unsupported. Returns an empty string
        /// for TextCrawlMenu, which the callers speak as nothing. Otherwise it returns the selected
        /// item's name, with the menu title in front when opening is true.
        /// </summary>
        static string Describe(MenuModel m, bool opening)
        {
            string name = null, title = null;
            // The selection's enum name is passed through Pretty rather than mapped to fixed text.
            if (m is TitleScreen ts) { title = "Title screen"; name = Pretty(ts.mainSelection.ToString()); }
            else if (m is MainMenu mm)
            {
                // openedFromWorld is set by PollMenus just before this call, so money is added
                // only when this menu opened while no other menu was on top.
                title = openedFromWorld ? "Main menu. Money " + AllMoney() : "Main menu";
                if (mm.state == MainMenu.States.DisplayParty)
                    name = Pretty(mm.mainSelection.ToString()) + ". Choose character. " + CharLine(gm.gameData.party[mm.characterSelection]);
                else name = Pretty(mm.mainSelection.ToString());
            }
            else if (m is ItemMenu im)
            {
                title = "Items";
                // topMenuSelection is clamped to 0..2, so an out-of-range value reads as the
                // nearest tab instead of throwing an index error; for example, 5 reads "Currencies
                // tab".
                if (im.state == ItemMenu.States.MainMenu) name = new[] { "Item tab", "Sort tab", "Currencies tab" }[Math.Max(0, Math.Min(2, im.topMenuSelection))];
                else
                {
                    var slot = im.GetSelectedInventorySlot();
                    var def = im.GetSelectedItemDefinition();
                    if (slot == null || def == null) name = "No items";
                    else
                    {
                        // Absolute list index = scroll offset plus cursor row. For example,
                        // topIndex 4 and itemSelection 2 give 6. In swap mode, if
                        // prevItemSelection is also 6, the cursor is back on the picked-up item,
                        // so the "Picked up" text is used.
                        int idx = GetF(im, "topIndex", 0) + im.itemSelection;
                        name = slot.name + ", quantity " + slot.quantity + ", " + TypeName(def.GetTypeName()) + ". " + def.GetDescription();
                        if (im.state == ItemMenu.States.SwapItem)
                            name = idx == im.prevItemSelection
                                ? "Picked up " + slot.name + ". Move to another item and confirm to swap, or confirm again to use. " + def.GetDescription()
                                : "Swap with " + slot.name + ", quantity " + slot.quantity;
                    }
                }
            }
            else if (m is ShopMenu sm)
            {
                title = "Shop";
                if (sm.state == ShopMenu.States.SelectTab) name = sm.isBuy ? "Buy" : "Sell";
                else
                {
                    string n = sm.GetSelectedItemName();
                    var def = sm.GetSelectedItemDefinition();
                    if (n == null || def == null) { name = sm.isBuy ? "Nothing for sale" : "Nothing to sell"; }
                    else
                    {
                        // The shop definition comes from a field fetched by name with a null
                        // default. Without it, unit stays 0 and the currency stays "USD", so
                        // prices read as zero.
                        var shopDef = GetF<ShopLibrary.Definition>(sm, "shopDefinition", null);
                        decimal unit = 0; string curr = "USD";
                        // Buying prices use buyMultiplier and selling prices use sellMultiplier,
                        // both passed to GetCost with the shop's currency.
                        if (shopDef != null) { curr = shopDef.currency; unit = def.GetCost(shopDef.currency, sm.isBuy ? shopDef.buyMultiplier : shopDef.sellMultiplier); }
                        int have = gm.gameData.GetItemCount(n);
                        if (sm.state == ShopMenu.States.SelectQuantity)
                        {
                            int qty = GetF(sm, "selectedQuantity", 1);
                            // The total is unit times quantity. For example, unit 12.5 and
                            // quantity 3 pass 37.5 to Money. If the field is missing, the quantity
                            // defaults to 1.
                            name = (sm.isBuy ? "Buy " : "Sell ") + qty + " " + n + ", total " + Money(curr, unit * qty);
                        }
                        else
                            name = n + ", " + (sm.isBuy ? "price " : "sells for ") + Money(curr, unit)
                                + ", you have " + have + ". " + def.GetDescription();
                    }
                }
            }
            else if (m is QueryMenu qm)
            {
                // The prompt text and the yes/no labels are read from fields by name, with
                // defaults used when a field cannot be read.
                title = GetF(qm, "query", string.Empty);
                name = qm.yesSelected ? GetF(qm, "yes", "Yes") : GetF(qm, "no", "No");
            }
            else if (m is BigQueryMenu bq)
            {
                title = GetF(bq, "queryLine1", string.Empty) + ". " + GetF(bq, "queryLine2", string.Empty);
                name = bq.option1Selected ? GetF(bq, "option1", string.Empty) : GetF(bq, "option2", string.Empty);
            }
            else if (m is SystemMenu sysm) { title = "System menu"; name = Pretty(sysm.selection.ToString()); }
            else if (m is SaveGameMenu sgm)
            {
                title = "Save game";
                // The slot index is absolute (scroll offset plus cursor), and SlotLine turns it
                // into a 1-based spoken number.
                name = SlotLine(GetF(sgm, "topIndex", 0) + sgm.gameSelection);
            }
            else if (m is LoadGameMenu lgm)
            {
                title = "Load game";
                // While choosingMode is set, the cursor is on the mode choice, not on a slot, so
                // only the state name and a usage hint are spoken.
                if (GetF(lgm, "choosingMode", false))
                    name = "Mode " + lgm.state.ToString().ToLowerInvariant() + ". Left and right change mode, confirm to pick slots";
                else
                    name = lgm.state.ToString().ToLowerInvariant() + ", " + SlotLine(GetF(lgm, "topIndex", 0) + lgm.gameSelection);
            }
            else if (m is DifficultyMenu dfm)
            {
                title = "Select a difficulty";
                int sel = dfm.selection;
                // Only selections 0 and 1 have their own text; every other value reads as the easy
                // option.
                name = sel == 0 ? "Recommended. Pick this one."
                     : sel == 1 ? "Hard for no reason. Monsters hit harder. For crazy people."
                     : "Ridiculously easy. You can't die at all.";
            }
            else if (m is ItemCharacterMenu icm)
            {
                title = "Use on which character";
                // Only indexes 0 to 2 are looked up in the party; any other selection reads
                // "nobody".
                var who = icm.selection >= 0 && icm.selection < 3 ? gm.gameData.party[icm.selection] : null;
                name = who != null ? CharLine(who) : "nobody";
            }
            else if (m is NewSkillMenu ns)
            {
                title = ns.character.def.displayName + " learned " + ns.spell.name;
                name = ns.spell.description;
            }
            else if (m is EquipMenu em)
            {
                string[] slots = { "Weapon", "Head", "Wrist", "Accessory one", "Accessory two" };
                title = "Equip " + (em.character == null ? string.Empty : em.character.def.displayName);
                if (em.state == EquipMenu.States.MainMenu) name = new[] { "Equip tab", "Clear tab", "Optimize tab" }[Math.Max(0, Math.Min(2, em.topMenuSelection))];
                else if (em.state == EquipMenu.States.SelectSlot)
                {
                    // Clamped to 0..4 to match the five entries of the slots array.
                    int sIdx = Math.Max(0, Math.Min(4, em.slotSelection));
                    string eq = em.GetEquippedItemName(sIdx);
                    name = slots[sIdx] + ": " + (!string.IsNullOrEmpty(eq) ? eq : "empty");
                    // The library lookup is wrapped so that a missing entry or any other failure
                    // just leaves the name without a description.
                    try { if (!string.IsNullOrEmpty(eq)) name += ". " + InventoryLibrary.Lib[eq].GetDescription(); } catch { }
                }
                else
                {
                    var slot = em.GetSelectedInventorySlot();
                    var def = em.GetSelectedItemDefinition();
                    name = slots[Math.Max(0, Math.Min(4, em.slotSelection))] + ", choose: "
                        + (slot != null ? slot.name + ", quantity " + slot.quantity + ". " + def.GetDescription() : "nothing available");
                }
            }
            else if (m is SkillsMenu sk)
            {
                // The character is read from a field by name; if it is null, the title is just
                // "Skills " and the skill description gets null passed in.
                var who = GetF<CharacterInstance>(sk, "character", null);
                title = "Skills " + (who == null ? string.Empty : who.def.displayName);
                if (sk.state == SkillsMenu.States.SelectMenu)
                    name = new[] { "Skills tab", "Hotkeys tab" }[Math.Max(0, Math.Min(1, sk.topMenuSelection))];
                else if (sk.state == SkillsMenu.States.SelectHotKey)
                    name = "Hotkey slot " + (sk.commandSelection + 1);
                else
                {
                    string spell = sk.GetSelectedSkillName();
                    name = spell ?? "No skills";
                    // The description is built for the given character, so it can differ from one
                    // party member to another.
                    try { if (spell != null) name += ". " + SpellLibrary.Lib[spell].GetDescription(who); }
                    catch { }
                    // In MoveSkill state the line is prefixed so that the user knows a skill is
                    // being carried.
                    if (sk.state == SkillsMenu.States.MoveSkill) name = "Picked a skill to move. " + name;
                }
            }
            else if (m is QuestsMenu qsm)
            {
                title = "Quests";
                // The absolute quest index is topIndex plus cursor. viewedQuestIndex defaults to
                // -1, which never matches a valid index, so the description is added only for the
                // quest currently open for viewing.
                int qIdx = GetF(qsm, "topIndex", 0) + qsm.itemSelection;
                int qViewed = GetF(qsm, "viewedQuestIndex", -1);
                name = qIdx < 0 || qIdx >= gm.gameData.quests.Count
                    ? "No quests"
                    : gm.gameData.quests[qIdx].name + (qViewed != qIdx ? string.Empty : ". " + gm.gameData.quests[qIdx].description);
            }
            else if (m is TextCrawlMenu) return string.Empty;
            else return null;
            // With opening true, the title comes first, e.g. "Items. Sort tab". An empty name
            // leaves the title alone, with no trailing ". ".
            if (opening)
                return title + (!string.IsNullOrEmpty(name) ? ". " + name : string.Empty);
            if (m is QueryMenu || m is BigQueryMenu || m is SaveGameMenu || m is LoadGameMenu || m is DifficultyMenu) return name;
            return name;
        }

        /// <summary>
        /// Expands four short item-type codes into words; any other code is simply lowercased.
        /// </summary>
        static string TypeName(string t)
        {
            switch (t)
            {
                case "ACSRY": return "accessory";
                case "SCRLL": return "scroll";
                case "COLLR": return "collar";
                case "QUEST": return "quest item";
                default: return t.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Describes save slot index slot as a 1-based line, e.g. index 0 is spoken as "slot 1".
        /// Indexes outside 0..31 get only the number. Deleted or null saves read "empty". A filled
        /// save gives location, whole hours from TotalHours plus the minutes part (26 h 30 m gives
        /// "26 hours 30 minutes"), and the level of the character found by default name "Gio", or 0
        /// if none is found. Any exception is logged once and the bare slot number is returned.
        /// </summary>
        static string SlotLine(int slot)
        {
            try
            {
                if (slot < 0 || slot >= 32) return "slot " + (slot + 1);
                var g = SaveLoadManager.saveGame[slot];
                if (g == null || g.deleted) return "slot " + (slot + 1) + ", empty";
                var p = g.GetCharacterByDefaultName("Gio");
                return "slot " + (slot + 1) + ", " + g.currentLocationName
                    + ", play time " + (int)g.playTime.TotalHours + " hours " + g.playTime.Minutes + " minutes"
                    + ", level " + (p == null ? 0 : p.level);
            }
            catch (Exception e) { LogOnce("SlotLine", e.Message); return "slot " + (slot + 1); }
        }

        /// <summary>
        /// Order matters: query2Menu wins over queryMenu, which wins over mainMenu, so a prompt
        /// raised over a menu counts as the top menu. Returns null when gm is null.
        /// </summary>
        static MenuModel TopMenu()
        {
            if (gm == null) return null;
            if (gm.query2Menu != null) return gm.query2Menu;
            if (gm.queryMenu != null) return gm.queryMenu;
            return gm.mainMenu;
        }


        /// <summary>
        /// Detects menu changes by reference against lastTop and speaks the opened menu. On later
        /// calls, it speaks one queued re-read if pendingMenu is still the top menu.
        /// </summary>
        void PollMenus()
        {
            MenuModel top = TopMenu();
            if (top != lastTop)
            {
                // This is true only when the previous top was null, that is, when a menu opens
                // from play; Describe reads it to decide whether to add money.
                openedFromWorld = lastTop == null;
                // A re-read queued for the old menu is dropped so that it cannot be spoken for the
                // new one.
                lastTop = top; pendingMenu = null; ResetFallback();
                if (top != null)
                {
                    string tn = top.GetType().Name;
                    // When announcedMenu is this menu, the hook has already spoken it; it is
                    // cleared after use so that it does not suppress a later opening.
                    if (announcedMenu == top) { announcedMenu = null; Log("menu open " + tn + " (announced by hook)"); }
                    else
                    {
                        string opened = Describe(top, true);
                        // Unsupported menu classes are logged once per class name and nothing is
                        // spoken here.
                        if (opened == null) LogOnce("unsupported menu " + tn, "unsupported menu class " + tn + " (using screen-text fallback)");
                        else
                        {
                            Log("menu open " + tn);
                            // A described menu needs no screen-text fallback.
                            describedMenus.Add(tn);
                            // An empty description (TextCrawlMenu) is recorded as described but is
                            // not spoken.
                            if (opened.Length > 0) Speak(opened, true, "menu");
                        }
                    }
                }
                // Returning here keeps a menu change and a queued re-read from both speaking in
                // the same call.
                return;
            }
            // pendingMenu is one-shot: it is cleared before the check and spoken only if it is
            // still the top menu, using the item-only form of Describe.
            if (pendingMenu != null)
            {
                var later = pendingMenu;
                pendingMenu = null;
                if (later == top)
                {
                    string desc = Describe(later, false);
                    if (desc != null && desc.Length > 0) Speak(desc, true, "menu");
                }
            }
        }

        /// <summary>
        /// Reads the combat controller's tutorialController and its currentItem through reflection
        /// by field name. Returns true only when the current item is a message or title item. Any
        /// failure along the chain, including a null gm or dungeon, gives false.
        /// </summary>
        static bool tutWaitsEnter()
        {
            try
            {
                var cc = gm.dungeon.combatController;
                object tc = AccessTools.Field(typeof(CombatController), "tutorialController").GetValue(cc);
                if (tc == null) return false;
                object item = AccessTools.Field(tc.GetType(), "currentItem").GetValue(tc);
                return item is TutorialScript.MessageItem || item is TutorialScript.TitleItem;
            }
            catch { return false; }
        }

        // The enemy count after "Combat" is due at combatHintAt; the key hint goes with the
        // first three counts only.
        private float combatHintAt;
        private int combatHintsLeft = 3;
        /// <summary>
        /// Tutorial panel visibility from the previous PollWorld call, used to detect the moment
        /// the panel closes.
        /// </summary>
        private bool tutWasOn;

        /// <summary>
        /// Speaks world-map dialogue and location messages, dungeon mode changes, post-combat
        /// messages, the combat command menu cursor and tutorial text. Each one is kept from
        /// repeating by its own last-seen value.
        /// </summary>
        void PollWorld()
        {
            if (gm == null) return;
            WorldMapInstance w = gm.worldMap;
            if (w != null)
            {
                if (w.mode == WorldMapInstance.WorldMapModes.TalkingToNpc)
                {
                    // Speaks a talk message when its index changes. lastTalkIdx is reset to -1
                    // outside talk mode, so the first message of the next conversation is always
                    // new.
                    int ti = w.talkMessageIndex;
                    if (ti != lastTalkIdx)
                    {
                        lastTalkIdx = ti;
                        if (ti >= 0 && ti < w.talkMessages.Count)
                        {
                            Log("world talk message " + ti);
                            Say(w.talkMessages[ti], "dialogue:worldtalk");
                        }
                    }
                }
                else lastTalkIdx = -1;
                int x = gm.gameData.currentWorldMapTileX, y = gm.gameData.currentWorldMapTileY;
                // Moving to a new tile clears lastLocMsg, so the same location message is spoken
                // again on the new tile.
                if (x != lastTx || y != lastTy) { lastTx = x; lastTy = y; lastLocMsg = null; }
                string msg = w.messageText;
                if (!string.IsNullOrEmpty(msg) && msg != lastLocMsg)
                {
                    lastLocMsg = msg;
                    Speak(msg, false, "location");
                }
            }
            else { lastTalkIdx = -1; lastLocMsg = null; }
            DungeonInstance d = gm.dungeon;
            if (d == null)
            {
                // Leaving the dungeon resets every tracker. lastMode goes back to Walk, so
                // entering a dungeon that starts in Combat is announced, while one that starts in
                // Walk is not.
                lastPostIdx = -1; lastCombatKey = string.Empty; lastMode = DungeonInstance.DungeonModes.Walk;
                return;
            }
            // The delayed enemy count fires once. combatHintAt is zeroed before anything else, so
            // an exception cannot make it retry on every call, and it speaks only if combat is
            // still going.
            if (combatHintAt > 0f && Time.realtimeSinceStartup >= combatHintAt)
            {
                combatHintAt = 0f;
                try
                {
                    if (d.mode == DungeonInstance.DungeonModes.Combat && d.combatController != null)
                    {
                        int n = 0;
                        foreach (var e in d.combatController.npcs) if (Alive(e)) n++;
                        // Only living enemies are counted; for example, 3 living enemies give "3
                        // enemies", or "1 enemy" for one.
                        string say = n == 1 ? "1 enemy" : n + " enemies";
                        if (combatHintsLeft > 0) { say += ". Y lists them with directions, T for your target"; combatHintsLeft--; }
                        Speak(say, false, "combat");
                        Log("COMBAT start hint: " + say);
                    }
                }
                catch (Exception e) { LogOnce("combathint", e.ToString()); }
            }
            if (d.mode != lastMode)
            {
                Log("dungeon mode " + lastMode + " -> " + d.mode);
                // Schedules the enemy-count hint one second of real time after "Combat" is spoken.
                if (d.mode == DungeonInstance.DungeonModes.Combat) { Speak("Combat", false, "combat"); combatHintAt = Time.realtimeSinceStartup + 1.0f; }
                else if (d.mode == DungeonInstance.DungeonModes.GameOver) Speak("The party was defeated", false, "combat");
                else if (d.mode == DungeonInstance.DungeonModes.Fleeing) Speak("Fleeing", false, "combat");
                else if (d.mode == DungeonInstance.DungeonModes.PostCombat) Speak("Combat over", false, "combat");
                lastMode = d.mode;
            }
            CombatController cc = d.combatController;
            if (d.mode == DungeonInstance.DungeonModes.PostCombat && cc != null)
            {
                // Each post-combat message is spoken once, when the controller's message index
                // changes. The index is reset to -1 outside PostCombat.
                int pi = cc.currentPostCombatMessage;
                if (pi != lastPostIdx)
                {
                    lastPostIdx = pi;
                    if (pi >= 0 && pi < cc.postCombatMessages.Count)
                    {
                        Log("post combat message " + pi);
                        Say(cc.postCombatMessages[pi].text, "dialogue:postcombat");
                    }
                }
            }
            else lastPostIdx = -1;
            if (cc != null && cc.active)
            {
                if (cc.state == CombatController.States.Menu)
                {
                    // The key is menu state, absolute item index and item count, so a change in
                    // any of them re-reads the item, as does a list that grows or shrinks under a
                    // still cursor. The key is cleared whenever the menu is not open, so returning
                    // to the same item still speaks.
                    string key = cc.menuState + "|" + (cc.menuTop + cc.menuSelection) + "|" + cc.menuItems.Count;
                    if (key != lastCombatKey)
                    {
                        // Computed before lastCombatKey is overwritten. It is true when the menu
                        // state differs from the previous key's state. For example,
                        // "SelectSkill|3|5" after "Combat|0|4" is a reopen, so the state name is
                        // spoken first.
                        bool reopen = !lastCombatKey.StartsWith(cc.menuState + "|");
                        lastCombatKey = key;
                        // When the index is out of range (for example, an empty list), nothing but
                        // the state name is spoken, and only on a reopen.
                        int idx = cc.menuTop + cc.menuSelection;
                        if (idx >= 0 && idx < cc.menuItems.Count)
                        {
                            var mi = cc.menuItems[idx];
                            string line = mi.text + (mi.gray ? ", unavailable" : string.Empty);
                            // An actor item also gets its relative position from TargetRelPart and
                            // its hit points, e.g. "HP 12 of 20".
                            if (mi.tag is ActorInstance who) line += TargetRelPart(who) + ", HP " + who.hp + " of " + who.GetMaxHP();
                            if (!string.IsNullOrEmpty(mi.description)) line += ". " + mi.description;
                            string pre = !reopen ? string.Empty : CombatStateName(cc.menuState) + ". ";
                            // lastCombatState holds the controller state from the previous call,
                            // so "Command menu." is said only when the menu first appears after
                            // another state.
                            if (lastCombatState != CombatController.States.Menu) pre = "Command menu. " + pre;
                            Speak(pre + line, true, "combatmenu");
                        }
                        else if (reopen)
                            Speak(CombatStateName(cc.menuState), true, "combatmenu");
                    }
                }
                else lastCombatKey = string.Empty;
                // Stored after the menu check so that the next call can tell whether the menu has
                // just appeared.
                lastCombatState = cc.state;
                TextMeshProUGUI tutText = null;
                if (gm.ui != null) tutText = gm.ui.tutorialMessageMenuText;
                if (tutText != null)
                {
                    string txt = tutText.text;
                    // Tutorial text is spoken when it changes. " Enter for next." is added when
                    // tutWaitsEnter shows that the tutorial is waiting on a message or title item.
                    if (!string.IsNullOrEmpty(txt) && txt != lastTutorial)
                    {
                        lastTutorial = txt;
                        Log("tutorial text");
                        Speak(txt + (tutWaitsEnter() ? " Enter for next." : string.Empty), false, "dialogue:tutorial");
                    }
                }
                bool tutOn = gm.ui != null && gm.ui.tutorialMessageMenu != null && gm.ui.tutorialMessageMenu.activeSelf;
                // On the panel's falling edge during combat, "Fight on" is spoken and lastTutorial
                // is cleared, so the same text is read again if it reappears.
                if (tutWasOn && !tutOn && d.mode == DungeonInstance.DungeonModes.Combat)
                {
                    Speak("Fight on", false, "combat");
                    Log("tutorial closed: fight on");
                    lastTutorial = string.Empty;
                }
                tutWasOn = tutOn;
            }
            else
            {
                // Outside active combat, both trackers are reset, so the next command menu speaks
                // with its "Command menu." prefix.
                lastCombatKey = string.Empty;
                lastCombatState = CombatController.States.None;
            }
        }

        /// <summary>
        /// Maps a combat menu state to a spoken name. The three skill states all read "Skills", and
        /// unlisted states fall back to the enum name.
        /// </summary>
        static string CombatStateName(CombatController.MenuStates s)
        {
            switch (s)
            {
                case CombatController.MenuStates.Combat: return "Commands";
                case CombatController.MenuStates.SelectSkillElement:
                case CombatController.MenuStates.SelectSkill:
                case CombatController.MenuStates.UseSkill: return "Skills";
                case CombatController.MenuStates.SelectItem: return "Items";
                case CombatController.MenuStates.SelectPartyOrder: return "Orders";
                case CombatController.MenuStates.SelectItemTarget: return "Choose target for item";
                case CombatController.MenuStates.SelectSkillTarget: return "Choose target for skill";
                case CombatController.MenuStates.SelectAttackTarget: return "Choose enemy to fight";
                case CombatController.MenuStates.SelectTargetStart: return "Choose target";
                case CombatController.MenuStates.SelectMoveSpot: return "Choose where to move";
                case CombatController.MenuStates.SelectFleeSpot: return "Choose where to flee";
                case CombatController.MenuStates.SelectAnalyzeTarget: return "Choose enemy to analyze";
                default: return s.ToString();
            }
        }
        /// <summary>
        /// In Win32 GetAsyncKeyState, bit 0x8000 is set while the key is held down, so this tests
        /// the current physical state and not a press event.
        /// </summary>
        static bool Down(int vk)
        {
            return (Plugin.GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        /// <summary>
        /// True when the selected UI object has a legacy InputField or a TextMesh Pro input field;
        /// any exception gives false. Hotkeys use it so that typing does not trigger them.
        /// </summary>
        static bool TypingInTextField()
        {
            try
            {
                var es = EventSystem.current;
                if (es == null) return false;
                var g = es.currentSelectedGameObject;
                if (g == null) return false;
                return g.GetComponent<InputField>() != null || g.GetComponent<TMP_InputField>() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the set of keyboard keys bound in the game's current controls at most once
        /// every 5 seconds of real time. On an exception, the previous set is kept and the error is
        /// logged once.
        /// </summary>
        void RefreshGameKeys()
        {
            float now = Time.realtimeSinceStartup;
            if (now - gameKeysTime < 5f) return;
            gameKeysTime = now;
            try
            {
                var set = new System.Collections.Generic.HashSet<KeyCode>();
                var cfg = ControlsUtil.GetCurrentControlsConfiguration(true);
                if (cfg != null)
                    foreach (var c in cfg.configsByMapId.Values)
                        if (c != null) set.Add(c.keyboardKey);
                gameKeys = set;
            }
            catch (Exception e) { LogOnce("RefreshGameKeys", e.Message); }
        }

        /// <summary>
        /// Converts Windows virtual-key codes to Unity KeyCode by offset within the letter and
        /// digit ranges; for example, 0x47 is KeyCode.A + 6, which is G. The four navigation keys
        /// are mapped explicitly, and all else returns KeyCode.None.
        /// </summary>
        static KeyCode VkToKeyCode(int vk)
        {
            if (vk >= 0x41 && vk <= 0x5A) return (KeyCode)((int)KeyCode.A + (vk - 0x41));
            if (vk >= 0x30 && vk <= 0x39) return (KeyCode)((int)KeyCode.Alpha0 + (vk - 0x30));
            switch (vk)
            {
                case VK_PRIOR: return KeyCode.PageUp;
                case VK_NEXT: return KeyCode.PageDown;
                case VK_END: return KeyCode.End;
                case VK_HOME: return KeyCode.Home;
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// Counts as combat when the dungeon is in Combat mode or its combat controller is active,
        /// so states between the two still block the party-number keys.
        /// </summary>
        static bool InCombat()
        {
            if (gm == null || gm.dungeon == null) return false;
            var d = gm.dungeon;
            return d.mode == DungeonInstance.DungeonModes.Combat || (d.combatController != null && d.combatController.active);
        }

        /// <summary>
        /// Finds keys newly pressed since the last call, ignores them when Ctrl is held or a text
        /// field has focus, and passes each remaining one to HandleHot. While the window is
        /// unfocused, keyDown is cleared and nothing is read.
        /// </summary>
        void Hotkeys()
        {
            if (!Application.isFocused) { keyDown.Clear(); return; }
            hotEdge.Clear();
            foreach (var vk in hotVks)
            {
                bool d = Down(vk);
                bool was;
                keyDown.TryGetValue(vk, out was);
                keyDown[vk] = d;
                // Only an up-to-down change counts as a press, so holding a key fires it once.
                if (d && !was) hotEdge.Add(vk);
            }
            if (hotEdge.Count == 0) return;
            bool ctrl = Down(0x11), alt = Down(0x12), shift = Down(0x10);
            // Any press with Ctrl held is ignored entirely.
            if (ctrl) return;
            if (TypingInTextField()) return;
            RefreshGameKeys();
            foreach (var vk in hotEdge)
            {
                // With Alt held, only 0x47, 0x51, 0x52 and 0x48 get through; every other key is
                // skipped.
                if (alt && vk != 0x47 && vk != 0x51 && vk != 0x52 && vk != 0x48) continue;
                // Keys 0x31 to 0x33 bypass the conflict check; any other key bound in the game's
                // controls is skipped, and this is logged once per key.
                if ((vk < 0x31 || vk > 0x33) && gameKeys.Contains(VkToKeyCode(vk)))
                {
                    LogOnce("keyconflict" + vk, "hotkey vk 0x" + vk.ToString("X") + " is bound in the game's controls; mod hotkey disabled");
                    continue;
                }
                // Exceptions are caught per key and logged once, so one failing handler does not
                // stop the other pressed keys.
                try { HandleHot(vk, shift); }
                catch (Exception e) { LogOnce("Hot" + vk, e.ToString()); }
            }
        }

        /// <summary>
        /// Dispatches one pressed key. Shift picks the other action for PageDown, PageUp, Home and
        /// 0x4D. Each toggle flips an Sfx flag, saves the config with Sfx.SaveCfg, and speaks the
        /// new state.
        /// </summary>
        void HandleHot(int vk, bool shift)
        {
            switch (vk)
            {
                case VK_NEXT: if (shift) NavCategory(+1); else NavStep(+1); break;
                case VK_PRIOR: if (shift) NavCategory(-1); else NavStep(-1); break;
                case VK_HOME: if (shift) { if (InCombat()) CombatWalkKey(); else NavWalk(); } else NavRead(); break;
                case VK_END: DoScan(); break;
                case 0x43: DoCoords(); break;
                case 0x4D: if (shift) DoMoney(); else DoMapName(); break;
                case 0x50: DoPosition(); break;
                case 0x47: DoParty(-1); break;
                case 0x51: DoQuests(); break;
                case 0x52: if (lastSpoken.Length > 0) Speak(lastSpoken, true, "repeat"); break;
                case 0x48: Speak(HelpText, true, "help"); break;
                case 0x54: DoTarget(); break;
                case 0x42:
                    Sfx.beaconOn = !Sfx.beaconOn;
                    Sfx.SaveCfg();
                    Speak("Target beacon " + (Sfx.beaconOn ? "on" : "off"), true, "sfx");
                    break;
                case 0x41:
                    Sfx.escortOn = !Sfx.escortOn;
                    Sfx.SaveCfg();
                    // Resetting escortAnnounced lets the protect-ally warning be announced again
                    // under the new setting.
                    escortAnnounced = false;
                    Speak("Protect ally warning " + (Sfx.escortOn ? "on" : "off"), true, "sfx");
                    break;
                case 0x75:
                    Sfx.stepsOn = !Sfx.stepsOn;
                    Sfx.SaveCfg();
                    Speak("Footsteps " + (Sfx.stepsOn ? "on" : "off"), true, "sfx");
                    break;
                case 0x45:
                    Sfx.easyOn = !Sfx.easyOn;
                    Sfx.SaveCfg();
                    Log("EASY fights " + (Sfx.easyOn ? "on" : "off") + " (enemy walk speed x" + Sfx.easySpeed.ToString("0.00") + ", Trash Talk lasts x" + Sfx.easyTaunt.ToString("0.0") + ")");
                    Speak("Easier fights " + (Sfx.easyOn ? "on" : "off"), true, "sfx");
                    break;
                case 0x76:
                case 0x77:
                    // Steps the master volume by 0.1, then rounds to one decimal and clamps it to
                    // 0..1. For example, 0.7 + 0.1 gives exactly 0.8 with no float drift, and 1.0
                    // + 0.1 stays at 1.0. A footstep then plays as a sample at the new level.
                    Sfx.master = Mathf.Clamp(Mathf.Round((Sfx.master + (vk == 0x77 ? 0.1f : -0.1f)) * 10f) / 10f, 0f, 1f);
                    Sfx.SaveCfg();
                    Speak("Sound volume " + Mathf.RoundToInt(Sfx.master * 100f) + " percent", true, "sfx");
                    Sfx.Play("step_wood_1", Sfx.stepVol, 0f, 1f);
                    break;
                case 0x78:
                    Sfx.speakBumps = !Sfx.speakBumps;
                    Sfx.SaveCfg();
                    Speak("Naming what you bump into is " + (Sfx.speakBumps ? "on" : "off"), true, "sfx");
                    break;
                case 0x59: DoEnemies(); break;
                case 0x31: case 0x32: case 0x33:
                    // Party members are read by number only outside menus and combat, and only in
                    // the dungeon's walk mode. vk - 0x31 gives index 0 to 2.
                    if (gm == null || gm.gameData == null || TopMenu() != null || InCombat()) break;
                    if (gm.dungeon != null && gm.dungeon.mode != DungeonInstance.DungeonModes.Walk) break;
                    if (gm.dungeon != null && gm.dungeon.combatController != null && gm.dungeon.combatController.active) break;
                    DoParty(vk - 0x31);
                    break;
            }
        }

        /// <summary>
        /// Speaks the tile column, row and facing from PlayerTile, or "Not in a game" when no
        /// position is available.
        /// </summary>
        void DoCoords()
        {
            try
            {
                if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
                int c, r; Direction f;
                if (!PlayerTile(out c, out r, out f)) { Speak("Not in a game", true, "hotkey"); return; }
                Speak("x " + c + ", y " + r + ", facing " + DirName(f), true, "hotkey");
            }
            catch (Exception e) { LogOnce("DoCoords", e.ToString()); }
        }

        void DoMapName()
        {
            try
            {
                if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
                // The dungeon is checked before the world map, so its name wins when both are set.
                if (gm.dungeon != null) { Speak(gm.dungeon.map.displayName, true, "hotkey"); return; }
                if (gm.worldMap != null) { Speak(gm.worldMap.def.displayName + ", world map", true, "hotkey"); return; }
                Speak("Not in a game", true, "hotkey");
            }
            catch (Exception e) { LogOnce("DoMapName", e.ToString()); }
        }

        /// <summary>
        /// Gets the player's tile and facing. In a dungeon, the player character's position is
        /// converted with TileCol and TileRow; on the world map, the stored tile coordinates and
        /// direction are used. The dungeon takes priority.
        /// </summary>
        static bool PlayerTile(out int c, out int r, out Direction f)
        {
            // Outputs are zeroed and the facing set to None whenever false is returned.
            c = r = 0; f = Direction.None;
            if (gm == null || gm.gameData == null) return false;
            if (gm.dungeon != null)
            {
                var p = gm.dungeon.GetPlayerCharacter();
                if (p == null) return false;
                c = TileCol(p.pos.x); r = TileRow(p.pos.y); f = p.direction; return true;
            }
            if (gm.worldMap != null)
            {
                c = gm.gameData.currentWorldMapTileX; r = gm.gameData.currentWorldMapTileY; f = gm.gameData.currentWorldMapDirection;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same position logic as PlayerTile, but with the map name in front. On the world map it
        /// also gives the vehicle when not on foot: every "On" is removed from the state name and
        /// the rest is lowercased.
        /// </summary>
        void DoPosition()
        {
            try
            {
                if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
                if (gm.dungeon != null)
                {
                    var p = gm.dungeon.GetPlayerCharacter();
                    if (p == null) { Speak("Not in a game", true, "hotkey"); return; }
                    Speak(gm.dungeon.map.displayName + ", x " + TileCol(p.pos.x) + ", y " + TileRow(p.pos.y) + ", facing " + DirName(p.direction), true, "hotkey");
                }
                else if (gm.worldMap != null)
                    Speak(gm.worldMap.def.displayName + ", x " + gm.gameData.currentWorldMapTileX + ", y " + gm.gameData.currentWorldMapTileY
                        + ", facing " + DirName(gm.gameData.currentWorldMapDirection)
                        + (gm.gameData.vehicleState == GameData.VehicleStates.OnFoot ? string.Empty : ", on " + gm.gameData.vehicleState.ToString().Replace("On", string.Empty).ToLowerInvariant()), true, "hotkey");
                else Speak("Not in a game", true, "hotkey");
            }
            catch (Exception e) { LogOnce("DoPosition", e.ToString()); }
        }
    }
}
