// Stand-in for the game's own dungeon types (dungeon room, its map and path finder, event scripts, commands and conditions):
// the members the plug-in uses, plain. Not the game.
// Tiles: column c, row r; arrays are [column][row]; pixels x = c * 16 .. c * 16 + 16, y = -r * 16 - 16 .. -r * 16.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DungeonMap
{
    public class Hotspot { public RectInt rect; public bool confirmRequired; public Direction directionRequired = Direction.None; public Script script; }
    public class Npc { public Script script; public bool exclamation; }
    // tileY is minus the row.
    public class Chest { public int tileX, tileY; public string item; }
    public static Dictionary<string, DungeonMap> Lib = new Dictionary<string, DungeonMap>();

    public string displayName;
    public int sizeXTiles, sizeYTiles;
    public List<Hotspot> hotspots = new List<Hotspot>();
    public string[][] tileSprites;
    public bool[][] tileObstacles, tileTopObstacles, tileBottomObstacles;

    // True for a pixel on an obstacle tile in any layer, or off the map.
    public bool IsObstacle(float x, float y)
    {
        int c = (int)Math.Floor(x / 16f), r = (int)Math.Floor(-y / 16f);
        if (c < 0 || r < 0 || c >= sizeXTiles || r >= sizeYTiles) return true;
        return Layer(tileObstacles, c, r) || Layer(tileTopObstacles, c, r) || Layer(tileBottomObstacles, c, r);
    }
    static bool Layer(bool[][] a, int c, int r) { return a != null && c < a.Length && a[c] != null && r < a[c].Length && a[c][r]; }
}

// Works in combat tiles (x = column, y = -row).
public class Pathfinder
{
    readonly DungeonMap map;
    public Pathfinder(DungeonMap map) { this.map = map; }
    public bool IsCenterPosObstacle(Vector2 pos) { return map.IsObstacle(pos.x, pos.y); }
    // The shortest four-way path from start to end (both included) over tiles inside bounds (edges included) that are not
    // obstacles; the end tile itself may be one. Null when there is none.
    public List<Vector2Int> GetTilePathBetween(Vector2Int start, Vector2Int end, RectInt bounds)
    {
        var from = new Dictionary<long, Vector2Int>();
        var queue = new Queue<Vector2Int>();
        from[Key(start)] = start; queue.Enqueue(start);
        var steps = new[] { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(-1, 0) };
        while (queue.Count > 0)
        {
            var t = queue.Dequeue();
            if (t == end)
            {
                var path = new List<Vector2Int>();
                for (var c = end; ; c = from[Key(c)]) { path.Add(c); if (c == start) break; }
                path.Reverse();
                return path;
            }
            foreach (var s in steps)
            {
                var n = new Vector2Int(t.x + s.x, t.y + s.y);
                if (from.ContainsKey(Key(n)) || !Util.RectIntContains(bounds, n)) continue;
                if (n != end && IsCenterPosObstacle(Util.ToPixelPos(n))) continue;
                from[Key(n)] = t; queue.Enqueue(n);
            }
        }
        return null;
    }
    static long Key(Vector2Int t) { return ((long)t.x << 32) ^ (uint)t.y; }
}

public class DungeonInstance
{
    public enum DungeonModes { Walk = 0, Message, Combat, PostCombat, Fleeing, GameOver }
    public class ChestInstance { public DungeonMap.Chest mapDef; public bool open; }

    public string path;
    public DungeonMap map;
    public DungeonModes mode;
    public Pathfinder pathfinder;
    public CombatController combatController;
    public CharacterInstance playerCharacter;
    public List<NpcInstance> npcInstances = new List<NpcInstance>();
    public List<ChestInstance> chestInstances = new List<ChestInstance>();
    public List<MonsterGroupInstance> monsterGroupInstances = new List<MonsterGroupInstance>();
    public string messageText, overlayText, sceneText;
    public int messageIconIndex = -1;
    public float MessageTimer;
    public Script currentScript;
    public int currentScriptCommandIndex;

    public DungeonInstance(string path, DungeonMap map) { this.path = path; this.map = map; pathfinder = new Pathfinder(map); combatController = new CombatController(this); }

    public CharacterInstance GetPlayerCharacter() { return playerCharacter; }
    public bool IsChestOpen(ChestInstance chest) { return chest.open; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenChest(ChestInstance chest) { chest.open = true; messageText = "Found " + chest.mapDef.item + "."; mode = DungeonModes.Message; }
    // True when an NPC's collider overlaps the tile (combat tile coordinates).
    public bool OverlapsNpc(Vector2Int tile)
    {
        Vector2 p = Util.ToPixelPos(tile);
        foreach (var n in npcInstances)
        {
            if (n == null || n.def == null || n.def.colliderWidth == 0 || n.def.colliderHeight == 0) continue;
            RectInt b = n.GetColliderRectInt();
            if (p.x - 8 < b.xMax && b.xMin < p.x + 8 && p.y - 8 < b.yMax && b.yMin < p.y + 8) return true;
        }
        return false;
    }
    // The group's enemies (and the player's party, which the host put in the fight) start fighting.
    public void StartPreCombat(MonsterGroupInstance group, NpcInstance touched)
    {
        var cc = combatController;
        cc.monsterGroup = group; cc.npcs = new List<NpcInstance>(group.npcs);
        foreach (var n in cc.npcs) n.inCombat = true;
        cc.active = true; cc.clockRunning = true; cc.state = CombatController.States.None; cc.menuState = CombatController.MenuStates.Start;
        mode = DungeonModes.Combat;
    }
}

public class Script { public List<Command> commands = new List<Command>(); }

public abstract class Command
{
    public virtual void Start(DungeonInstance dungeon, DungeonInstance instance) { }
    // Confirm ends this command: the script goes on with its next command, or ends and the dungeon walks again.
    public virtual void OnKey(string key, DungeonInstance dungeon, DungeonInstance instance)
    {
        if (key != "Confirm") return;
        dungeon.messageText = null;
        dungeon.currentScriptCommandIndex++;
        if (dungeon.currentScript != null && dungeon.currentScriptCommandIndex < dungeon.currentScript.commands.Count)
            dungeon.currentScript.commands[dungeon.currentScriptCommandIndex].Start(dungeon, instance);
        else { dungeon.currentScript = null; dungeon.currentScriptCommandIndex = 0; dungeon.mode = DungeonInstance.DungeonModes.Walk; }
    }
}

public class MessageCommand : Command
{
    public string text;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start(DungeonInstance dungeon, DungeonInstance instance) { dungeon.messageText = text; dungeon.mode = DungeonInstance.DungeonModes.Message; }
}

// Several messages in one command, shown together in one message box.
public class MultiMessageCommand : Command
{
    public string[] messages;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start(DungeonInstance dungeon, DungeonInstance instance) { dungeon.messageText = string.Join("\n", messages); dungeon.mode = DungeonInstance.DungeonModes.Message; }
}

public class ShowTextOverlayCommand : Command
{
    public string text;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start(DungeonInstance dungeon, DungeonInstance instance) { dungeon.overlayText = text; }
}

public class ShowSceneCommand : Command
{
    public string text;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start(DungeonInstance dungeon, DungeonInstance instance) { dungeon.sceneText = text; }
}

public class StartDungeonCommand : Command { public string path; }
public class StartWorldMapCommand : Command { public string path; }
public class ShopCommand : Command { }
public class BankCommand : Command { }
public class GoToInnCommand : Command { }
public class GetItemCommand : Command { public string name; public int quantity = 1; }
public class IfCommand : Command { public List<Condition> conditions = new List<Condition>(); public Script thenBlock, elseBlock; }
public class QueryCommand : Command { public Script onYes, onNo; }
public class SimultaneousCommand : Command { public List<Script> scripts = new List<Script>(); }

public abstract class Condition { public abstract bool Check(DungeonInstance dungeon); }

// The namespace that Plugin.Sfx.cs imports. The plug-in takes no type from it (all the types it names are global), so it holds only this marker.
namespace Aberialmyth.Dungeons { internal static class NamespaceMarker { } }
