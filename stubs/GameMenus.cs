// Stand-in for the game's own menus (title screen, main menu and its submenus, shop, bank, queries, text crawl): the members the
// plug-in uses, plain. Not the game. Each menu declares its own six key methods (the plug-in hooks them per menu type);
// up and down (left and right for tabs) move a selection within its range, confirm and cancel do what the menu is for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using NI = System.Runtime.CompilerServices.MethodImplAttribute;

public abstract class MenuModel
{
    protected const MethodImplOptions N = MethodImplOptions.NoInlining;
    public abstract void OnUpKey();
    public abstract void OnDownKey();
    public abstract void OnLeftKey();
    public abstract void OnRightKey();
    public abstract void OnConfirm();
    public abstract void OnCancel();
    // v moved by d, kept within 0 .. count - 1.
    protected static int Step(int v, int d, int count) { return count <= 0 ? 0 : Math.Max(0, Math.Min(count - 1, v + d)); }
    // A list of count entries shown rows at a time: top is the first shown, sel the cursor within them.
    protected static void Scroll(ref int top, ref int sel, int d, int count, int rows)
    {
        int i = Step(top + sel, d, count);
        if (i < top) top = i; else if (i >= top + rows) top = i - rows + 1;
        sel = i - top;
    }
}

public class TitleScreen : MenuModel
{
    public enum Selections { NEW_GAME, LOAD_GAME, QUIT }
    readonly GameMaster gm;
    public Selections mainSelection;
    public TitleScreen(GameMaster gm) { this.gm = gm; }
    [NI(N)] public override void OnUpKey() { mainSelection = (Selections)Step((int)mainSelection, -1, 3); }
    [NI(N)] public override void OnDownKey() { mainSelection = (Selections)Step((int)mainSelection, 1, 3); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm()
    {
        if (mainSelection == Selections.NEW_GAME) gm.StartNewGame(true);
        else if (mainSelection == Selections.LOAD_GAME) gm.mainMenu = new LoadGameMenu(gm, delegate { gm.mainMenu = this; });
        else Application.Quit();
    }
    [NI(N)] public override void OnCancel() { }
}

public class MainMenu : MenuModel
{
    public enum States { Main, DisplayParty }
    public enum Selections { ITEMS, SKILLS, EQUIP, QUESTS, SYSTEM }
    readonly GameMaster gm;
    public States state;
    public Selections mainSelection;
    public int characterSelection;
    public MainMenu(GameMaster gm) { this.gm = gm; }
    void Back() { gm.mainMenu = this; }
    [NI(N)] public override void OnUpKey() { if (state == States.Main) mainSelection = (Selections)Step((int)mainSelection, -1, 5); else characterSelection = Step(characterSelection, -1, 3); }
    [NI(N)] public override void OnDownKey() { if (state == States.Main) mainSelection = (Selections)Step((int)mainSelection, 1, 5); else characterSelection = Step(characterSelection, 1, 3); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm()
    {
        if (state == States.DisplayParty)
        {
            var c = gm.gameData.party[characterSelection];
            if (c == null) return;
            gm.mainMenu = mainSelection == Selections.SKILLS ? (MenuModel)new SkillsMenu(Back, c) : new EquipMenu(gm, Back, c);
        }
        else if (mainSelection == Selections.SKILLS || mainSelection == Selections.EQUIP) { state = States.DisplayParty; characterSelection = 0; }
        else if (mainSelection == Selections.ITEMS) gm.mainMenu = new ItemMenu(gm, Back);
        else if (mainSelection == Selections.QUESTS) gm.mainMenu = new QuestsMenu(gm, Back);
        else gm.mainMenu = new SystemMenu(gm, Back);
    }
    [NI(N)] public override void OnCancel() { if (state == States.DisplayParty) state = States.Main; else gm.ResumePausedGame(); }
}

public class ItemMenu : MenuModel
{
    public enum States { MainMenu, SelectItem, SwapItem }
    const int Rows = 8;
    readonly GameMaster gm; readonly Action onClose;
    public States state;
    public int topMenuSelection, itemSelection, prevItemSelection = -1;
    int topIndex;
    public ItemMenu(GameMaster gm, Action onClose) { this.gm = gm; this.onClose = onClose; }
    List<GameData.InventorySlot> Inv { get { return gm.gameData.inventory; } }
    public GameData.InventorySlot GetSelectedInventorySlot() { int i = topIndex + itemSelection; return i >= 0 && i < Inv.Count ? Inv[i] : null; }
    public InventoryLibrary.Definition GetSelectedItemDefinition() { var s = GetSelectedInventorySlot(); InventoryLibrary.Definition d; return s != null && InventoryLibrary.Lib.TryGetValue(s.name, out d) ? d : null; }
    [NI(N)] public override void OnUpKey() { if (state != States.MainMenu) Scroll(ref topIndex, ref itemSelection, -1, Inv.Count, Rows); }
    [NI(N)] public override void OnDownKey() { if (state != States.MainMenu) Scroll(ref topIndex, ref itemSelection, 1, Inv.Count, Rows); }
    [NI(N)] public override void OnLeftKey() { if (state == States.MainMenu) topMenuSelection = Step(topMenuSelection, -1, 3); }
    [NI(N)] public override void OnRightKey() { if (state == States.MainMenu) topMenuSelection = Step(topMenuSelection, 1, 3); }
    // Tabs: items, sort (by name), currencies. An item picked up is swapped with the next one confirmed, or used when confirmed again.
    [NI(N)] public override void OnConfirm()
    {
        int i = topIndex + itemSelection;
        if (state == States.MainMenu)
        {
            if (topMenuSelection == 0) { state = States.SelectItem; topIndex = itemSelection = 0; }
            else if (topMenuSelection == 1) Inv.Sort(delegate (GameData.InventorySlot a, GameData.InventorySlot b) { return string.CompareOrdinal(a.name, b.name); });
        }
        else if (state == States.SelectItem) { if (GetSelectedInventorySlot() != null) { prevItemSelection = i; state = States.SwapItem; } }
        else if (i == prevItemSelection) { state = States.SelectItem; gm.mainMenu = new ItemCharacterMenu(delegate (int c) { gm.mainMenu = this; }, delegate { gm.mainMenu = this; }); }
        else { var t = Inv[i]; Inv[i] = Inv[prevItemSelection]; Inv[prevItemSelection] = t; state = States.SelectItem; }
    }
    [NI(N)] public override void OnCancel() { if (state == States.SwapItem) state = States.SelectItem; else if (state == States.SelectItem) state = States.MainMenu; else onClose?.Invoke(); }
}

public class ShopMenu : MenuModel
{
    public enum States { SelectTab, SelectItem, SelectQuantity }
    readonly GameMaster gm; readonly Action onClose;
    readonly ShopLibrary.Definition shopDefinition;
    public States state;
    public bool isBuy = true;
    public int itemSelection;
    int selectedQuantity = 1;
    public ShopMenu(GameMaster gm, Action onClose, ShopLibrary.Definition shopDefinition) { this.gm = gm; this.onClose = onClose; this.shopDefinition = shopDefinition; }
    List<string> Names() { var r = new List<string>(); if (isBuy) r.AddRange(shopDefinition.items); else foreach (var s in gm.gameData.inventory) r.Add(s.name); return r; }
    public string GetSelectedItemName() { var n = Names(); return itemSelection >= 0 && itemSelection < n.Count ? n[itemSelection] : null; }
    public InventoryLibrary.Definition GetSelectedItemDefinition() { var n = GetSelectedItemName(); InventoryLibrary.Definition d; return n != null && InventoryLibrary.Lib.TryGetValue(n, out d) ? d : null; }
    int MaxQuantity() { return isBuy ? 99 : gm.gameData.GetItemCount(GetSelectedItemName()); }
    [NI(N)] public override void OnUpKey() { if (state == States.SelectItem) itemSelection = Step(itemSelection, -1, Names().Count); else if (state == States.SelectQuantity) selectedQuantity = Math.Min(MaxQuantity(), selectedQuantity + 1); }
    [NI(N)] public override void OnDownKey() { if (state == States.SelectItem) itemSelection = Step(itemSelection, 1, Names().Count); else if (state == States.SelectQuantity) selectedQuantity = Math.Max(1, selectedQuantity - 1); }
    [NI(N)] public override void OnLeftKey() { if (state == States.SelectTab) isBuy = !isBuy; else if (state == States.SelectQuantity) selectedQuantity = Math.Max(1, selectedQuantity - 1); }
    [NI(N)] public override void OnRightKey() { if (state == States.SelectTab) isBuy = !isBuy; else if (state == States.SelectQuantity) selectedQuantity = Math.Min(MaxQuantity(), selectedQuantity + 1); }
    // Confirming a quantity buys or sells it: the items and the money change hands at the shop's price.
    [NI(N)] public override void OnConfirm()
    {
        if (state == States.SelectTab) { state = States.SelectItem; itemSelection = 0; return; }
        string n = GetSelectedItemName();
        if (state == States.SelectItem) { if (n != null) { state = States.SelectQuantity; selectedQuantity = 1; } return; }
        var def = GetSelectedItemDefinition();
        decimal total = def == null ? 0m : def.GetCost(shopDefinition.currency, isBuy ? shopDefinition.buyMultiplier : shopDefinition.sellMultiplier) * selectedQuantity;
        GameData.CurrencySlot money = null;
        foreach (var c in gm.gameData.currencies) if (c.name == shopDefinition.currency) money = c;
        if (money == null) { money = new GameData.CurrencySlot { name = shopDefinition.currency }; gm.gameData.currencies.Add(money); }
        if (isBuy && money.amount < total) return;
        money.amount += isBuy ? -total : total;
        int left = isBuy ? -selectedQuantity : selectedQuantity;
        foreach (var s in gm.gameData.inventory) if (s.name == n) { int q = isBuy ? left : Math.Min(left, s.quantity); s.quantity -= q; left -= q; if (left == 0) break; }
        if (left < 0) gm.gameData.inventory.Add(new GameData.InventorySlot { name = n, quantity = -left });
        gm.gameData.inventory.RemoveAll(delegate (GameData.InventorySlot s) { return s.quantity <= 0; });
        state = States.SelectItem;
        itemSelection = Step(itemSelection, 0, Names().Count);
    }
    [NI(N)] public override void OnCancel() { if (state == States.SelectQuantity) state = States.SelectItem; else if (state == States.SelectItem) state = States.SelectTab; else onClose?.Invoke(); }
}

public class QueryMenu : MenuModel
{
    readonly Action onYes, onNo, onCancel;
    readonly string query, yes, no;
    public bool yesSelected;
    public QueryMenu(Action onYes, Action onNo, string query, string yes, string no, bool defaultYes, Action onCancel)
    { this.onYes = onYes; this.onNo = onNo; this.query = query; this.yes = yes; this.no = no; yesSelected = defaultYes; this.onCancel = onCancel; }
    [NI(N)] public override void OnUpKey() { yesSelected = !yesSelected; }
    [NI(N)] public override void OnDownKey() { yesSelected = !yesSelected; }
    [NI(N)] public override void OnLeftKey() { yesSelected = !yesSelected; }
    [NI(N)] public override void OnRightKey() { yesSelected = !yesSelected; }
    [NI(N)] public override void OnConfirm() { (yesSelected ? onYes : onNo)?.Invoke(); }
    [NI(N)] public override void OnCancel() { (onCancel ?? onNo)?.Invoke(); }
}

public class BigQueryMenu : MenuModel
{
    readonly Action onOption1, onOption2, onCancel;
    readonly string queryLine1, queryLine2, option1, option2;
    public bool option1Selected;
    public BigQueryMenu(Action onOption1, Action onOption2, string queryLine1, string queryLine2, string option1, string option2, bool defaultOption1, Action onCancel)
    { this.onOption1 = onOption1; this.onOption2 = onOption2; this.queryLine1 = queryLine1; this.queryLine2 = queryLine2; this.option1 = option1; this.option2 = option2; option1Selected = defaultOption1; this.onCancel = onCancel; }
    [NI(N)] public override void OnUpKey() { option1Selected = !option1Selected; }
    [NI(N)] public override void OnDownKey() { option1Selected = !option1Selected; }
    [NI(N)] public override void OnLeftKey() { option1Selected = !option1Selected; }
    [NI(N)] public override void OnRightKey() { option1Selected = !option1Selected; }
    [NI(N)] public override void OnConfirm() { (option1Selected ? onOption1 : onOption2)?.Invoke(); }
    [NI(N)] public override void OnCancel() { (onCancel ?? onOption2)?.Invoke(); }
}

public class SystemMenu : MenuModel
{
    public enum Selections { SAVE, LOAD, QUIT_TO_TITLE }
    readonly GameMaster gm; readonly Action onClose;
    public Selections selection;
    public SystemMenu(GameMaster gm, Action onClose) { this.gm = gm; this.onClose = onClose; }
    [NI(N)] public override void OnUpKey() { selection = (Selections)Step((int)selection, -1, 3); }
    [NI(N)] public override void OnDownKey() { selection = (Selections)Step((int)selection, 1, 3); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm()
    {
        Action back = delegate { gm.mainMenu = this; };
        if (selection == Selections.SAVE) gm.mainMenu = new SaveGameMenu(gm, back);
        else if (selection == Selections.LOAD) gm.mainMenu = new LoadGameMenu(gm, back);
        else gm.StartTitleScreen();
    }
    [NI(N)] public override void OnCancel() { onClose?.Invoke(); }
}

// The 32 save slots, four shown at a time.
public class SaveGameMenu : MenuModel
{
    readonly GameMaster gm; readonly Action onClose;
    public int gameSelection;
    int topIndex;
    public SaveGameMenu(GameMaster gm, Action onClose) { this.gm = gm; this.onClose = onClose; }
    [NI(N)] public override void OnUpKey() { Scroll(ref topIndex, ref gameSelection, -1, 32, 4); }
    [NI(N)] public override void OnDownKey() { Scroll(ref topIndex, ref gameSelection, 1, 32, 4); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { SaveLoadManager.saveGame[topIndex + gameSelection] = gm.gameData; }
    [NI(N)] public override void OnCancel() { onClose?.Invoke(); }
}

// First the mode (left and right), then a slot to load or delete.
public class LoadGameMenu : MenuModel
{
    public enum States { Load, Delete }
    readonly GameMaster gm; readonly Action onClose;
    public States state;
    public int gameSelection;
    int topIndex;
    bool choosingMode = true;
    public LoadGameMenu(GameMaster gm, Action onClose) { this.gm = gm; this.onClose = onClose; }
    [NI(N)] public override void OnUpKey() { if (!choosingMode) Scroll(ref topIndex, ref gameSelection, -1, 32, 4); }
    [NI(N)] public override void OnDownKey() { if (!choosingMode) Scroll(ref topIndex, ref gameSelection, 1, 32, 4); }
    [NI(N)] public override void OnLeftKey() { if (choosingMode) state = (States)Step((int)state, -1, 2); }
    [NI(N)] public override void OnRightKey() { if (choosingMode) state = (States)Step((int)state, 1, 2); }
    [NI(N)] public override void OnConfirm()
    {
        if (choosingMode) { choosingMode = false; return; }
        GameData g = SaveLoadManager.saveGame[topIndex + gameSelection];
        if (g == null || g.deleted) return;
        if (state == States.Load) gm.StartSavedGame(g); else g.deleted = true;
    }
    [NI(N)] public override void OnCancel() { if (!choosingMode) choosingMode = true; else onClose?.Invoke(); }
}

public class DifficultyMenu : MenuModel
{
    readonly Action<int> onChoose;
    public int selection;
    public DifficultyMenu(Action<int> onChoose) { this.onChoose = onChoose; }
    [NI(N)] public override void OnUpKey() { selection = Step(selection, -1, 3); }
    [NI(N)] public override void OnDownKey() { selection = Step(selection, 1, 3); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { onChoose?.Invoke(selection); }
    [NI(N)] public override void OnCancel() { }
}

// Which of the three party members an item is used on.
public class ItemCharacterMenu : MenuModel
{
    readonly Action<int> onChoose; readonly Action onClose;
    public int selection;
    public ItemCharacterMenu(Action<int> onChoose, Action onClose) { this.onChoose = onChoose; this.onClose = onClose; }
    [NI(N)] public override void OnUpKey() { selection = Step(selection, -1, 3); }
    [NI(N)] public override void OnDownKey() { selection = Step(selection, 1, 3); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { onChoose?.Invoke(selection); }
    [NI(N)] public override void OnCancel() { onClose?.Invoke(); }
}

public class NewSkillMenu : MenuModel
{
    readonly Action onClose;
    public CharacterInstance character;
    public Spell spell;
    public NewSkillMenu(Action onClose, CharacterInstance character, Spell spell) { this.onClose = onClose; this.character = character; this.spell = spell; }
    [NI(N)] public override void OnUpKey() { }
    [NI(N)] public override void OnDownKey() { }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { onClose?.Invoke(); }
    [NI(N)] public override void OnCancel() { onClose?.Invoke(); }
}

// Tabs: equip, clear (all slots), optimize; the five slots are weapon, head, wrist and two accessories.
public class EquipMenu : MenuModel
{
    public enum States { MainMenu, SelectSlot, SelectItem }
    readonly GameMaster gm; readonly Action onClose;
    public CharacterInstance character;
    public States state;
    public int topMenuSelection, slotSelection, itemSelection;
    public EquipMenu(GameMaster gm, Action onClose, CharacterInstance character) { this.gm = gm; this.onClose = onClose; this.character = character; }
    List<GameData.InventorySlot> Inv { get { return gm.gameData.inventory; } }
    public string GetEquippedItemName(int slot) { return character.equipment[slot]; }
    public GameData.InventorySlot GetSelectedInventorySlot() { return itemSelection >= 0 && itemSelection < Inv.Count ? Inv[itemSelection] : null; }
    public InventoryLibrary.Definition GetSelectedItemDefinition() { var s = GetSelectedInventorySlot(); InventoryLibrary.Definition d; return s != null && InventoryLibrary.Lib.TryGetValue(s.name, out d) ? d : null; }
    [NI(N)] public override void OnUpKey() { if (state == States.SelectSlot) slotSelection = Step(slotSelection, -1, 5); else if (state == States.SelectItem) itemSelection = Step(itemSelection, -1, Inv.Count); }
    [NI(N)] public override void OnDownKey() { if (state == States.SelectSlot) slotSelection = Step(slotSelection, 1, 5); else if (state == States.SelectItem) itemSelection = Step(itemSelection, 1, Inv.Count); }
    [NI(N)] public override void OnLeftKey() { if (state == States.MainMenu) topMenuSelection = Step(topMenuSelection, -1, 3); }
    [NI(N)] public override void OnRightKey() { if (state == States.MainMenu) topMenuSelection = Step(topMenuSelection, 1, 3); }
    [NI(N)] public override void OnConfirm()
    {
        if (state == States.MainMenu) { if (topMenuSelection == 0) { state = States.SelectSlot; slotSelection = 0; } else if (topMenuSelection == 1) for (int i = 0; i < 5; i++) character.equipment[i] = null; }
        else if (state == States.SelectSlot) { state = States.SelectItem; itemSelection = 0; }
        else { var s = GetSelectedInventorySlot(); if (s != null) character.equipment[slotSelection] = s.name; state = States.SelectSlot; }
    }
    [NI(N)] public override void OnCancel() { if (state == States.SelectItem) state = States.SelectSlot; else if (state == States.SelectSlot) state = States.MainMenu; else onClose?.Invoke(); }
}

// Tabs: skills (a skill picked up moves to where it is confirmed again), hotkeys (six command slots).
public class SkillsMenu : MenuModel
{
    public enum States { SelectMenu, SelectSkill, MoveSkill, SelectHotKey }
    readonly Action onClose;
    readonly CharacterInstance character;
    public States state;
    public int topMenuSelection, commandSelection, skillSelection;
    int moveFrom;
    public SkillsMenu(Action onClose, CharacterInstance character) { this.onClose = onClose; this.character = character; }
    public string GetSelectedSkillName() { return skillSelection >= 0 && skillSelection < character.skills.Count ? character.skills[skillSelection] : null; }
    [NI(N)] public override void OnUpKey() { if (state == States.SelectHotKey) commandSelection = Step(commandSelection, -1, 6); else if (state != States.SelectMenu) skillSelection = Step(skillSelection, -1, character.skills.Count); }
    [NI(N)] public override void OnDownKey() { if (state == States.SelectHotKey) commandSelection = Step(commandSelection, 1, 6); else if (state != States.SelectMenu) skillSelection = Step(skillSelection, 1, character.skills.Count); }
    [NI(N)] public override void OnLeftKey() { if (state == States.SelectMenu) topMenuSelection = Step(topMenuSelection, -1, 2); }
    [NI(N)] public override void OnRightKey() { if (state == States.SelectMenu) topMenuSelection = Step(topMenuSelection, 1, 2); }
    [NI(N)] public override void OnConfirm()
    {
        if (state == States.SelectMenu) state = topMenuSelection == 0 ? States.SelectSkill : States.SelectHotKey;
        else if (state == States.SelectSkill) { if (GetSelectedSkillName() != null) { moveFrom = skillSelection; state = States.MoveSkill; } }
        else if (state == States.MoveSkill) { var s = character.skills[moveFrom]; character.skills.RemoveAt(moveFrom); character.skills.Insert(skillSelection, s); state = States.SelectSkill; }
    }
    [NI(N)] public override void OnCancel() { if (state == States.MoveSkill) state = States.SelectSkill; else if (state != States.SelectMenu) state = States.SelectMenu; else onClose?.Invoke(); }
}

// The quest list, six shown at a time; confirm shows the selected quest's description.
public class QuestsMenu : MenuModel
{
    readonly GameMaster gm; readonly Action onClose;
    public int itemSelection;
    int topIndex, viewedQuestIndex = -1;
    public QuestsMenu(GameMaster gm, Action onClose) { this.gm = gm; this.onClose = onClose; }
    [NI(N)] public override void OnUpKey() { Scroll(ref topIndex, ref itemSelection, -1, gm.gameData.quests.Count, 6); }
    [NI(N)] public override void OnDownKey() { Scroll(ref topIndex, ref itemSelection, 1, gm.gameData.quests.Count, 6); }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { viewedQuestIndex = topIndex + itemSelection; }
    [NI(N)] public override void OnCancel() { if (viewedQuestIndex >= 0) viewedQuestIndex = -1; else onClose?.Invoke(); }
}

// Lines of text scrolling by; confirm or cancel ends it.
public class TextCrawlMenu : MenuModel
{
    readonly Action onDone;
    readonly string[] lines;
    public TextCrawlMenu(string[] lines, Action onDone) { this.lines = lines; this.onDone = onDone; }
    [NI(N)] public override void OnUpKey() { }
    [NI(N)] public override void OnDownKey() { }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { onDone?.Invoke(); }
    [NI(N)] public override void OnCancel() { onDone?.Invoke(); }
}

// The bank: its text is drawn in a UI Text on a Canvas while it is open; confirm or cancel closes it.
public class BankMenu : MenuModel
{
    readonly Action onClose;
    readonly UnityEngine.UI.Text label;
    public BankMenu(GameMaster gm, Action onClose)
    {
        this.onClose = onClose;
        label = new GameObject("BankText").AddComponent<UnityEngine.UI.Text>();
        label.canvas = new GameObject("BankCanvas").AddComponent<Canvas>();
        label.rectTransform.rect = new Rect { width = 300, height = 40 };
        GameData.CurrencySlot money = gm.gameData.currencies.Find(c => c.name == "USD");
        label.text = "Bank. You carry " + (money == null ? 0m : money.amount) + " USD; nothing is saved here yet.";
    }
    [NI(N)] public override void OnUpKey() { }
    [NI(N)] public override void OnDownKey() { }
    [NI(N)] public override void OnLeftKey() { }
    [NI(N)] public override void OnRightKey() { }
    [NI(N)] public override void OnConfirm() { OnCancel(); }
    [NI(N)] public override void OnCancel() { UnityEngine.Object.Destroy(label.canvas.gameObject); UnityEngine.Object.Destroy(label.gameObject); onClose?.Invoke(); }
}
