// Stand-in for the game's own world map types (the map definition and the map being played): the members the plug-in uses,
// plain. Not the game. World tiles: x grows east, y grows south; arrays are [x][y].
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldMap
{
    public class Location { public string name, dungeonPath, worldMapPath; public int tileX, tileY; public bool secret, isMonster, isDoor; }
    public static Dictionary<string, WorldMap> Lib = new Dictionary<string, WorldMap>();

    public string displayName, exitMap;
    public int sizeXTiles, sizeYTiles;
    public List<Location> locations = new List<Location>();
    public string[][] tileSprites;
    public bool[][] tileObstacles;

    public bool IsOutOfBounds(int x, int y) { return x < 0 || y < 0 || x >= sizeXTiles || y >= sizeYTiles; }
    public bool IsObstacle(int x, int y) { return !IsOutOfBounds(x, y) && tileObstacles != null && tileObstacles[x] != null && tileObstacles[x][y]; }
}

public class WorldMapInstance
{
    public enum WorldMapModes { Walk = 0, TalkingToNpc }
    // A person on the map; each message block is the lines of one talk.
    public class NpcInstance { public Vector2Int tile; public List<string[]> messageBlocks = new List<string[]>(); public bool walksUnder; }

    readonly GameData gameData;
    public string path;
    public WorldMap def;
    public WorldMapModes mode;
    public List<NpcInstance> npcInstances = new List<NpcInstance>();
    public List<string> talkMessages = new List<string>();
    public int talkMessageIndex = -1;
    public string messageText;
    public float moveTimer;

    public WorldMapInstance(string path, WorldMap def, GameData gameData) { this.path = path; this.def = def; this.gameData = gameData; }

    bool IsLocationVisible(WorldMap.Location location) { return !location.secret; }

    // One frame of the hero's walk from the move axes (horizontal: east positive; vertical: north positive). When the move timer
    // has run out, the hero turns toward the pressed direction (west, east, south, north, in that order) and steps one tile,
    // unless that tile is off the map, an obstacle (not while flying) or a person's; a step restarts the timer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleHeroMovement(float horizontal, float vertical)
    {
        if (moveTimer > 0f) { moveTimer -= Time.unscaledDeltaTime * Time.timeScale; return; }
        if (mode != WorldMapModes.Walk) return;
        int dx = 0, dy = 0; Direction d;
        if (horizontal <= -0.35f) { dx = -1; d = Direction.West; }
        else if (horizontal >= 0.35f) { dx = 1; d = Direction.East; }
        else if (vertical <= -0.35f) { dy = 1; d = Direction.South; }
        else if (vertical >= 0.35f) { dy = -1; d = Direction.North; }
        else return;
        gameData.currentWorldMapDirection = d;
        int x = gameData.currentWorldMapTileX + dx, y = gameData.currentWorldMapTileY + dy;
        if (def.IsOutOfBounds(x, y) || (def.IsObstacle(x, y) && gameData.vehicleState != GameData.VehicleStates.Flying)) return;
        foreach (var n in npcInstances) if (n.tile.x == x && n.tile.y == y) return;
        gameData.currentWorldMapTileX = x; gameData.currentWorldMapTileY = y;
        moveTimer = 0.2f;
    }

    void StartTalkToNpc(NpcInstance npc) { mode = WorldMapModes.TalkingToNpc; talkMessages = new List<string>(npc.messageBlocks[0]); talkMessageIndex = 0; }
}
