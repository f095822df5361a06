// Stand-in for the game's own core types (game master, saved game data, libraries, helpers): the members the plug-in uses, plain. Not the game.
// Host knobs: the GameMaster component (gameData, dungeon, worldMap, menus, ui, fader, player), DungeonMap.Lib and WorldMap.Lib
// (what StartDungeon and StartWorldMap open), InventoryLibrary/ShopLibrary/SpellLibrary.Lib, SaveLoadManager.saveGame, ControlsUtil.current.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Direction { None = -1, North, East, South, West, NorthEast, NorthWest, SouthEast, SouthWest }

public class GameMaster : MonoBehaviour
{
    public GameData gameData;
    public DungeonInstance dungeon;
    public WorldMapInstance worldMap;
    public MenuModel mainMenu, queryMenu, query2Menu;
    public GameUI ui;
    public Fader fader = new Fader();
    public Rewired.Player player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTitleScreen() { dungeon = null; worldMap = null; queryMenu = query2Menu = null; mainMenu = new TitleScreen(this); }
    // A new game is an empty GameData; with askDifficulty the difficulty menu is shown first.
    public void StartNewGame(bool askDifficulty)
    {
        gameData = new GameData(); mainMenu = null;
        if (askDifficulty) query2Menu = new DifficultyMenu(delegate (int d) { gameData.difficulty = d; query2Menu = null; });
    }
    public void StartSavedGame(GameData saved) { gameData = saved; mainMenu = null; queryMenu = query2Menu = null; }
    // Opens DungeonMap.Lib[path] and puts party members 0, 1 and 2 at the three positions, the leader facing direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDungeon(string path, Vector2 position, Direction direction, Vector2 position2, Vector2 position3, bool fadeIn, bool playMusic, bool isLoad)
    {
        worldMap = null; mainMenu = null;
        dungeon = new DungeonInstance(path, DungeonMap.Lib[path]);
        var ps = new[] { position, position2, position3 };
        for (int i = 0; i < 3 && gameData != null && i < gameData.party.Length; i++) { var c = gameData.party[i]; if (c == null) continue; c.pos = ps[i]; c.velocity = Vector2.zero; c.direction = direction; dungeon.playerCharacter = dungeon.playerCharacter ?? c; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestoreDungeon(DungeonInstance saved) { worldMap = null; mainMenu = null; dungeon = saved; }
    // Opens WorldMap.Lib[path] with the hero at tile (tileX, tileY).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartWorldMap(string path, int tileX, int tileY, Direction direction)
    {
        dungeon = null; mainMenu = null;
        worldMap = new WorldMapInstance(path, WorldMap.Lib[path], gameData);
        gameData.currentWorldMapTileX = tileX; gameData.currentWorldMapTileY = tileY; gameData.currentWorldMapDirection = direction;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowQuery(Action onYes, Action onNo, string query, string yes, string no, bool defaultYes, Action onCancel)
    { queryMenu = new QueryMenu(onYes, onNo, query, yes, no, defaultYes, onCancel); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBigQuery(Action onOption1, Action onOption2, string queryLine1, string queryLine2, string option1, string option2, bool defaultOption1, Action onCancel)
    { queryMenu = new BigQueryMenu(onOption1, onOption2, queryLine1, queryLine2, option1, option2, defaultOption1, onCancel); }
    public void OpenMainMenu() { mainMenu = new MainMenu(this); }
    public void ResumePausedGame() { mainMenu = null; }
}

public class GameData
{
    public enum VehicleStates { OnFoot, DRIVING, Flying }
    public class CurrencySlot { public string name; public decimal amount; }
    public class InventorySlot { public string name; public int quantity; }

    public CharacterInstance[] party = new CharacterInstance[3];
    public List<Quest> quests = new List<Quest>();
    public List<CurrencySlot> currencies = new List<CurrencySlot>();
    public List<InventorySlot> inventory = new List<InventorySlot>();
    public CommandSetup[] commandSetups = new CommandSetup[6];
    public int difficulty;
    public bool deleted, combatMenuDisabled;
    public string currentLocationName;
    public TimeSpan playTime;
    public int currentWorldMapTileX, currentWorldMapTileY;
    public Direction currentWorldMapDirection = Direction.South;
    public VehicleStates vehicleState;
    public string triceratopsMap, condorMap;
    public int triceratopsTileX, triceratopsTileY, condorTileX, condorTileY;

    public int GetItemCount(string name) { int n = 0; foreach (var s in inventory) if (s != null && s.name == name) n += s.quantity; return n; }
    public CharacterInstance GetCharacterByDefaultName(string name) { foreach (var c in party) if (c != null && c.def != null && c.def.name == name) return c; return null; }
}

public class Quest { public string name, description; }
public class CommandSetup { public string characterName, spellName; public int target; }

public static class SaveLoadManager
{
    public static GameData[] saveGame = new GameData[32];
    // Keeps what is in the slots (the host's saves); makes the 32 slots if there are none.
    public static void LoadGames() { if (saveGame == null) saveGame = new GameData[32]; }
}

public class ControlsConfiguration
{
    public class Config { public KeyCode keyboardKey; }
    public Dictionary<int, Config> configsByMapId = new Dictionary<int, Config>();
}

public static class ControlsUtil
{
    public static ControlsConfiguration current;
    public static ControlsConfiguration GetCurrentControlsConfiguration(bool createIfMissing) { if (current == null && createIfMissing) current = new ControlsConfiguration(); return current; }
}

// Combat tiles: x = column, y = -row; a tile is 16 pixels, its pixel position is its centre (column 3, row 5 is (56, -88)).
public static class Util
{
    public static Vector2 ToPixelPos(Vector2Int tile) { return new Vector2(tile.x * 16 + 8, tile.y * 16 - 8); }
    public static Vector2Int ToCombatTile(Vector2 pos) { return new Vector2Int((int)Math.Floor(pos.x / 16f), -(int)Math.Floor(-pos.y / 16f)); }
    // Inclusive of xMax and yMax.
    public static bool RectIntContains(RectInt r, Vector2Int p) { return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax; }
}

public class Fader { public bool faded; public bool IsFaded() { return faded; } }

public class GameUI { public GameObject tutorialMessageMenu; public TMPro.TextMeshProUGUI tutorialMessageMenuText; }

public static class InventoryLibrary
{
    public class Definition
    {
        public string typeName, description;
        public Dictionary<string, decimal> prices = new Dictionary<string, decimal>();
        public string GetTypeName() { return typeName; }
        public string GetDescription() { return description; }
        public decimal GetCost(string currency, decimal multiplier) { decimal p; return prices.TryGetValue(currency, out p) ? p * multiplier : 0m; }
    }
    public static Dictionary<string, Definition> Lib = new Dictionary<string, Definition>();
}

public static class ShopLibrary
{
    public class Definition { public string currency = "USD"; public decimal buyMultiplier = 1m, sellMultiplier = 0.5m; public List<string> items = new List<string>(); }
    public static Dictionary<string, Definition> Lib = new Dictionary<string, Definition>();
}

public static class SpellLibrary { public static Dictionary<string, Spell> Lib = new Dictionary<string, Spell>(); }

public static class CharacterLibrary
{
    public class Definition
    {
        public string name, displayName, manualAttackName, basicAttackName;
        public bool uncontrollable, gameOverOnDeath;
        public int colliderWidth = 12, colliderHeight = 12;
    }
}
