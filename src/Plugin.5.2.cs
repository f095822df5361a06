using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
// ------------------------------------------------------------------ beacon
        void BeaconTick(CharacterInstance p, float now)
        {
            if (!Sfx.beaconOn || !Sfx.ready) return;
            if (gm.dungeon.mode != DungeonInstance.DungeonModes.COMBAT) return;
            if (gm.dungeon.combatController.state != CombatController.States.NONE) return;
            if (now < beaconNext) return;
            bool targeted;
            ActorInstance tg = ResolveTarget(p, Sfx.beaconNearest, out targeted);
            // With no target, or a dead player, the next check happens in 0.5 s instead of every
            // frame.
            if (tg == null || !Alive(p)) { beaconNext = now + 0.5f; return; }
            int dx, dNorth; TileDelta(p, tg, out dx, out dNorth);
            float dist = Mathf.Sqrt((float)(dx * dx + dNorth * dNorth));
            bool near = InReach(p, tg);
            // east->right, north->up: dNorth positive = higher pitch
            float pan = Mathf.Clamp(dx / 8f, -1f, 1f);
            // Pitch moves 0.04 per tile north, capped at 8 tiles: 8 tiles north gives 1.32, and 8
            // tiles south gives 0.68.
            float pitch = Mathf.Clamp(1.0f + Mathf.Clamp(dNorth, -8, 8) * 0.04f, 0.68f, 1.32f);
            // Volume falls 0.04 per tile of distance from 1.15, between 0.45 and 1. At 5 tiles the
            // factor is 0.95.
            float vol = Sfx.beaconVol * Mathf.Clamp(1.15f - dist * 0.04f, 0.45f, 1f);
            if (Sfx.Play(near ? "beacon_near" : "beacon", vol, pan, pitch))
            {
                Sfx.beaconsPlayed++;
                // Only the first 8 beacons are logged, then every 20th.
                if (Sfx.beaconsPlayed <= 8 || Sfx.beaconsPlayed % 20 == 0)
                    Log("SFX beacon #" + Sfx.beaconsPlayed + " -> " + tg.GetCombatName() + " dx " + dx +
                        " dyNorth " + dNorth + " pan " + pan.ToString("0.00") + " pitch " + pitch.ToString("0.00") +
                        " vol " + vol.ToString("0.00") + (near ? " in reach" : " out of reach") +
                        (targeted ? "" : " (nearest, no target)"));
            }
            // closer means faster: rate scales with distance, floor keeps it a pulse not a buzz
            beaconNext = now + Mathf.Clamp(0.45f + dist * 0.07f, 0.45f, 1.5f);
        }

        static string JoinSentences(string a, string b)
        {
            if (string.IsNullOrEmpty(b)) return a;
            a = a.TrimEnd();
            // No period is added when a already ends in sentence punctuation, which avoids doubled
            // punctuation.
            bool end = a.EndsWith(".") || a.EndsWith("!") || a.EndsWith("?");
            return a + (end ? " " : ". ") + b;
        }

        // ------------------------------------------------------------ tile names
        // The sprite IS the answer: castle/column, castle/buttress, castle/gothic_wall.
        // Wall sprites are dozens of free-form variants, so unknown walls collapse to
        // "wall" and everything else turns into English words ("pinkCarpet" -> "pink carpet").
        static string FriendlyTile(string sprite)
        {
            if (string.IsNullOrEmpty(sprite)) return "wall";
            string cached;
            if (friendlyCache.TryGetValue(sprite, out cached)) return cached;
            string path = Regex.Replace(sprite, "[^A-Za-z]+", " ").Trim();
            List<string> toks = new List<string>();
            foreach (string chunk in path.Split(' '))
            {
                if (chunk.Length == 0) continue;
                // Splits camelCase and acronym boundaries: "pinkCarpet" becomes pink and carpet,
                // and "TVStand" becomes TV and Stand.
                string[] sub = Regex.Split(chunk, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");
                foreach (string s in sub)
                    if (s.Length > 0) toks.Add(s.ToLowerInvariant());
            }
            string result;
            string joined = string.Join("", toks.ToArray());
            if (toks.Count == 0) result = "wall";
            else if (wallish.Contains(toks[0]) || toks[0] == "wall" ||
                joined.EndsWith("wall") ||                    // castlewall, stonewall, gothicwall
                joined.StartsWith("dark") || joined.StartsWith("wall"))
                result = "wall";                              // darkstone, darkemphasis
            else if (toks[0] == "ocean" || toks[0] == "water" || toks[0] == "river" || toks[0] == "lake" || toks[0] == "inlet" || toks[0] == "sea")
                result = toks[0] == "river" ? "river" : "water";
            else
            {
                List<string> words = new List<string>();
                for (int i = 0; i < toks.Count; i++)
                {
                    string t = toks[i];
                    // Filler tokens are dropped only after the first word, so a sprite made only
                    // of a filler token still names something.
                    if (i > 0 && dropTok.Contains(t)) continue;   // keep "carpet" of "stone carpet", "beach" of "sand beach"
                    if (t == "pic") t = "picture"; else if (t == "tv") t = "TV"; else if (t == "sofa") t = "couch";
                    words.Add(t);
                }
                result = string.Join(" ", words.ToArray());
                if (result.Length == 0) result = "obstacle";
            }
            // Results are cached per sprite string, since this runs on every bump and spot scan.
            friendlyCache[sprite] = result;
            return result;
        }

        // The SURFACE under the player: six footstep sounds chosen by keywords in the
        // tile sprite name. Anything unknown returns "wood".
        static string SurfaceOf(string sprite)
        {
            if (string.IsNullOrEmpty(sprite)) return "wood";
            string s = sprite.ToLowerInvariant();
            // The checks run in order and the first match wins. "stone carpet" is therefore
            // carpet, and "snowy rock" is snow, not dirt.
            if (HasAny(s, "snow", "tundra", "ice")) return "snow";
            if (s.Contains("carpet") || s.StartsWith("rug") || s.StartsWith("mat")) return "carpet";
            if (HasAny(s, "grass", "plains", "forest", "fern", "jungle", "flower", "herb", "hedge", "shrub", "bush", "vine"))
                return "grass";
            if (HasAny(s, "dirt", "sand", "desert", "trail", "pebble", "rubble", "debris", "gravel", "crater", "mound",
                       "rock", "hill", "mountain", "path"))
                return "dirt";
            if (HasAny(s, "street", "sidewalk", "road", "brick", "tile", "gray", "highway", "parking", "crosswalk", "lot",
                       "bridge", "stage", "dais", "stair", "stone", "pave", "spanish", "square", "elevator"))
                return "stone";
            return "wood";
        }

        static bool HasAny(string s, params string[] words)
        {
            foreach (string w in words)
                if (s.Contains(w)) return true;
            return false;
        }

        static string SpriteAt(string[][] arr, int c, int r)
        {
            try
            {
                if (arr == null || c < 0 || r < 0 || c >= arr.Length || arr[c] == null || r >= arr[c].Length) return null;
                return arr[c][r];
            }
            catch { return null; }
        }

        // ------------------------------------------------------------ footsteps
        // One step sound per tile entered; a jump of more than a few pixels in one
        // frame is a teleport and stays silent.
        static void StepTick()
        {
            try
            {
                if (!Sfx.ready || gm == null || gm.gameData == null) return;
                float now = Time.realtimeSinceStartup;
                if (gm.dungeon != null)
                {
                    DungeonInstance d = gm.dungeon;
                    CharacterInstance p = d.GetPlayerCharacter();
                    if (p == null) return;
                    int c = TileCol(p.pos.x), r = TileRow(p.pos.y);
                    if (!ReferenceEquals(stepMap, d))
                    {
                        // On the first frame in a new map only the position is stored. Without
                        // this, the spawn tile would play a step, or count as a jump from the
                        // previous map.
                        stepMap = d; stepC = c; stepR = r; stepPos = p.pos;
                        return;
                    }
                    float moved = (p.pos - stepPos).magnitude;
                    stepPos = p.pos;
                    if (c == stepC && r == stepR) return;
                    stepC = c; stepR = r;
                    // More than 6 pixels in a single frame is read as a teleport or a map
                    // transition, not a step. The tile is still recorded so the next real step
                    // compares against the new spot.
                    if (moved > 6f) { stepJumps++; return; }
                    if (!Sfx.stepsOn || d.mode != DungeonInstance.DungeonModes.NORMAL || gm.fader.IsFaded() || TopMenu() != null) return;
                    // 0.085 s is the minimum gap between steps, so fast running across tile
                    // corners cannot stack sounds.
                    if (now - stepT < 0.085f) return;
                    stepT = now;
                    string sprite = SpriteAt(d.map.tileSprites, c, r);
                    // The pan alternates ±0.12 on every step, which gives a left and right foot.
                    Sfx.Step(SurfaceOf(sprite), p.isRunning, (stepAlt2++ & 1) != 0 ? 0.12f : -0.12f, c + "," + r + " " + sprite);
                }
                else if (gm.worldMap != null)
                {
                    WorldMapInstance w = gm.worldMap;
                    int x = gm.gameData.currentWorldMapTileX, y = gm.gameData.currentWorldMapTileY;
                    if (!ReferenceEquals(stepMap, w))
                    {
                        stepMap = w; stepC = x; stepR = y;
                        return;
                    }
                    if (x == stepC && y == stepR) return;
                    int dist = Math.Abs(x - stepC) + Math.Abs(y - stepR);
                    stepC = x; stepR = y;
                    // On the world map a real step changes exactly one tile on one axis. Any other
                    // distance is a warp or vehicle move and stays silent.
                    if (dist != 1) { stepJumps++; return; }
                    if (!Sfx.stepsOn || w.mode != WorldMapInstance.WorldMapModes.NORMAL ||
                        gm.gameData.vehicleState == GameData.VehicleStates.IN_VEHICLE || gm.fader.IsFaded() || TopMenu() != null) return;
                    if (now - stepT < 0.085f) return;
                    stepT = now;
                    string sprite = SpriteAt(w.def.tileSprites, x, y);
                    Sfx.Step(SurfaceOf(sprite), false, (stepAlt2++ & 1) != 0 ? 0.12f : -0.12f, x + "," + y + " " + sprite);
                }
                else stepMap = null;
            }
            catch (Exception e) { LogOnce("StepTick", e.ToString()); }
        }

        // ------------------------------------------------------------ bump
        // A held push into the same thing repeats only the sound; speech for the same
        // key waits a few seconds (longer for walls) and stays quiet while walking.
        static void RegisterBump(string label, string key, string kind, float pan, string detail)
        {
            float now = Time.realtimeSinceStartup;
            bumpEvents++;
            // A bump counts as a new push when 0.25 s has passed since the last collision or when
            // a different thing was hit. Holding into the same wall refreshes bumpLastT every
            // frame, so it stays one push.
            bool fresh = now - bumpLastT > 0.25f || key != bumpLastKey;
            bumpLastT = now;
            bumpLastKey = key;
            // While a push continues, the sound repeats at most every 1.2 s instead of every
            // physics frame.
            if (!fresh && now - bumpLastSound < 1.2f) return;
            bool pushing = !fresh;
            bumpLastSound = now;
            if (Sfx.bumpsOn && Sfx.Play("bump_" + kind, Sfx.bumpVol, pan, 1f))
            {
                bumpSounds++;
                Sfx.bumpsPlayed++;
            }
            Log("BUMP " + kind + " '" + label + "'" + detail + (pushing ? " (push continues, sound only)" : ""));
            if (pushing || !Sfx.speakBumps || walk != null) return;
            // Walls are hit far more often than objects, so their spoken name waits 8 s against 3
            // s for anything else.
            float quiet = kind == "wall" ? 8f : 3f;
            float last;
            if (bumpSpokenAt.TryGetValue(key, out last) && now - last < quiet) return;
            bumpSpokenAt[key] = now;
            // The map only resets once it passes 100 keys, which keeps its size bounded. After the
            // reset, the current key is put back so it does not speak again at once.
            if (bumpSpokenAt.Count > 100)
            {
                bumpSpokenAt.Clear();
                bumpSpokenAt[key] = now;
            }
            bumpSpoken++;
            // The second argument is true only when the last spoken source was also a bump.
            Speak(label, lastSrc == "bump", "bump");
        }

            public static void CollisionPost(IMovable __instance, DungeonInstance instance, bool __result)
        {
            if (!__result) return;
            // No gm means nothing can bump yet, so skip silently. The wall check also runs
            // for other characters; respond to the player only.
            try
            {
                if (gm == null || instance == null || instance != gm.dungeon || !Sfx.ready) return;
                CharacterInstance pl = instance.GetPlayerCharacter();
                // The collision patch fires for every movable, so only the player's own collisions
                // pass.
                if (pl == null || !ReferenceEquals(__instance, pl)) return;
                BumpDungeon(instance, pl);
            }
            catch (Exception e) { LogOnce("CollisionPost", e.ToString()); }
        }

        // Name the collided object. Map objects the player can examine are hotspots with
        // confirmRequired=true; collider walls carry the tileset sprite. Chest positions
        // live in dungeon.chestInstances (mapDef.tileX / tileY).
        static string ObjectLabel(DungeonInstance d, CharacterInstance p, int c, int r, Vector2 pt,
                                  Direction dir, out string kind, out string key)
        {
            kind = "object";
            key = "chest";
            foreach (DungeonInstance.ChestInstance ch in d.chestInstances)
            {
                if (ch == null || ch.mapDef == null) continue;
                // Chest tiles are stored with their row negated, so the chest's tileY is flipped
                // before it is compared with the probe row.
                if (ch.mapDef.tileX == c && -ch.mapDef.tileY == r) { key = "chest " + c + "," + r; return "Chest"; }
            }

            string obst = FriendlyTile(SpriteAt(d.map.tileSprites, c, r));
            bool isWall = obst == "wall";
            if (isWall) kind = "wall";

            // the first confirm hotspot that fits the facing and covers the player or the contact
            DungeonMap.Hotspot best = null;
            Vector2Int pp = new Vector2Int((int)p.pos.x, (int)p.pos.y), tp = new Vector2Int((int)pt.x, (int)pt.y);
            foreach (DungeonMap.Hotspot h in d.map.hotspots)
            {
                if (!h.confirmRequired) continue;
                if (h.directionRequired != Direction.NONE && h.directionRequired != dir) continue;
                if (h.rect.Contains(pp) || h.rect.Contains(tp)) { best = h; break; }
            }

            // facts: exit label with locked state, spot kind, or a short speech preview
            string factLine = null;
            bool isExit = false;
            if (best != null)
            {
                HsInfo hi = I.GetInfo(best);
                if (hi.exitLabel != null)
                {
                    factLine = hi.exitLabel;
                    isExit = true;
                    string locked = I.LockedReason(hi);
                    if (locked != null) factLine += ", " + locked;
                }
                else if (hi.kind != null)
                {
                    factLine = hi.kind;
                }
                else
                {
                    string msg = I.FirstMessage(best.script, 0);
                    if (msg != null && msg.Length <= 90 && !Regex.IsMatch(msg, "^[A-Z][A-Z' .]{1,24}:"))
                        factLine = msg;
                }
                // a marked exit is the door even where the tile sprite says wall
                if (isWall && factLine != null) { obst = isExit ? "door" : "object"; kind = "object"; }
            }

            // obst is never empty here, because FriendlyTile returns "wall", "obstacle" or words,
            // which makes obst[0] safe.
            string label = Char.ToUpperInvariant(obst[0]) + obst.Substring(1);
            if (factLine != null) label = JoinSentences(label, factLine);

            // The key is built before the one-time hint is appended, so the hint does not make the
            // same spot look new to the speech cooldown.
            key = label + "|" + c + "," + r;
            // HashSet.Add is true only the first time, so "Press Confirm to examine" is spoken
            // once per spot.
            if (best != null && !isExit && hintedSpots.Add(best))
                label = JoinSentences(label, "Press Confirm to examine");
            return label;

        }

        // curH/curV are captured in Update. Only directions the player pushes and
        // moves along count; probe points sit just beyond the collider's leading edge.
        static void BumpDungeon(DungeonInstance d, CharacterInstance p)
        {
            float h = curH, v = curV;
            List<Direction> want = new List<Direction>();
            // A direction is taken only when the stick is past 0.35 and the velocity still points
            // the same way. Sliding along a wall on the other axis therefore does not report the
            // wall being slid along.
            if (Math.Abs(h) >= 0.35f && Math.Sign(p.velocity.x) == Math.Sign(h))
                want.Add(h > 0f ? Direction.EAST : Direction.WEST);
            if (Math.Abs(v) >= 0.35f && Math.Sign(p.velocity.y) == Math.Sign(v))
                want.Add(v > 0f ? Direction.NORTH : Direction.SOUTH);
            if (want.Count == 0) return;

            int cw = p.GetColliderWidth(), ch = p.GetColliderHeight();
            foreach (Direction dir in want)
            {
                float px = p.pos.x, py = p.pos.y, hw = cw / 2f, hh = ch / 2f;
                Vector2[] pts;   // world points just beyond the leading edge, in facing direction
                switch (dir)
                {
                    // Probes sit 2 pixels past the collider's edge, at the centre and 3 pixels in
                    // from each corner. This catches obstacles that clip only a corner.
                    case Direction.EAST:  pts = new Vector2[] { new Vector2(px + hw + 2, py), new Vector2(px + hw + 2, py + hh - 3), new Vector2(px + hw + 2, py - hh + 3) }; break;
                    case Direction.WEST:  pts = new Vector2[] { new Vector2(px - hw - 2, py), new Vector2(px - hw - 2, py + hh - 3), new Vector2(px - hw - 2, py - hh + 3) }; break;
                    case Direction.NORTH: pts = new Vector2[] { new Vector2(px, py + hh + 2), new Vector2(px - hw + 3, py + hh + 2), new Vector2(px + hw - 3, py + hh + 2) }; break;
                    default:              pts = new Vector2[] { new Vector2(px, py - hh - 2), new Vector2(px - hw + 3, py - hh - 2), new Vector2(px + hw - 3, py - hh - 2) }; break;
                }
                // dungeon NPCs block movement too and the tile scan sees none of them;
                // the nearest one overlapping a probe point is what the player bumped.
                float pan = (dir == Direction.EAST) ? 0.6f : (dir == Direction.WEST) ? -0.6f : 0f;
                NpcInstance who = null; float whoD = float.MaxValue;
                foreach (NpcInstance n in d.npcInstances)
                {
                    if (n == null || n.def == null) continue;
                    if (n.def.category == NpcLibrary.NpcCategory.CONVERSATIONIST) continue;
                    if (n.def.colliderWidth == 0 || n.def.colliderHeight == 0) continue;
                    // while a fight is on, monsters outside it do not block
                    if (n.def.monsterDefinitionName != null && d.combatController.active && !n.IsInCombat()) continue;
                    UnityEngine.RectInt r = n.GetColliderRectInt();
                    for (int i = 0; i < pts.Length; i++)
                    {
                        // The 3-pixel margin allows for probes that sit just short of a rect edge.
                        bool overl = pts[i].x >= r.xMin - 3 && pts[i].x <= r.xMax + 3 &&
                                     pts[i].y >= r.yMin - 3 && pts[i].y <= r.yMax + 3;
                        if (!overl) continue;
                        float dd = (pts[i] - new Vector2(px, py)).sqrMagnitude;
                        if (dd < whoD) { whoD = dd; who = n; }
                        // Only the first probe that overlaps is measured per NPC; the NPC nearest
                        // the player centre wins across all of them.
                        break;
                    }
                }
                if (who != null)
                {
                    bool hostile = who.def.category == NpcLibrary.NpcCategory.MONSTER_DEFINITION;
                    RegisterBump((hostile ? "Enemy " : "") + who.def.name,
                        "npc " + who.def.name + who.pos, "person", pan,
                        " npc tile " + TileCol(who.pos.x) + "," + TileRow(who.pos.y) + " dir " + dir);
                    return;
                }

                for (int i = 0; i < pts.Length; i++)
                {
                    if (!d.map.IsObstacle(pts[i].x, pts[i].y)) continue;
                    int c = TileCol(pts[i].x), r = TileRow(pts[i].y);
                    // outside the map: the edge
                    if (pts[i].x < 0f || pts[i].y > 0f || c >= d.map.sizeXTiles || r >= d.map.sizeYTiles)
                    {
                        RegisterBump("Edge of the map", "edge", "wall", pan, " dir " + dir);
                        return;
                    }
                    string kind, key;
                    string label = ObjectLabel(d, p, c, r, pts[i], dir, out kind, out key);
                    RegisterBump(label, key, kind, pan, " tile " + c + "," + r + " sprite " + SpriteAt(d.map.tileSprites, c, r) + " dir " + dir);
                    return;
                }
            }
            // This is logged only once, so a collision at a point none of the probes can resolve
            // does not flood the log.
            LogOnce("bumpunresolved", "BUMP collision but no obstacle found at the probe points (pos " + p.pos + ")");
        }

        // ------------------------------------------------------------ world map
        // The tile is recorded before the move input is handled and compared after it:
        // an unchanged tile with a committed push is a bump.
        public static void WorldMovePre(WorldMapInstance __instance)
        {
            try
            {
                wPreOk = false;
                if (gm == null || gm.gameData == null || !Sfx.ready) return;
                // A position is captured only when a new move can start (timer expired, normal
                // mode). Otherwise an in-progress move would look like a bump.
                if (__instance.moveTimer <= 0f && __instance.mode == WorldMapInstance.WorldMapModes.NORMAL)
                {
                    wPreC = gm.gameData.currentWorldMapTileX; wPreR = gm.gameData.currentWorldMapTileY;
                    wPreOk = true;
                }
            }
            catch { }
        }

        public static void WorldMovePost(WorldMapInstance __instance)
        {
            try
            {
                // The flag is cleared before any early return, so a stale pre-state can never pair
                // with a later post call.
                if (!wPreOk) return;
                wPreOk = false;
                GameData gd = gm.gameData;
                if (gd.currentWorldMapTileX != wPreC || gd.currentWorldMapTileY != wPreR) return;  // moved
                if (gd.vehicleState == GameData.VehicleStates.IN_VEHICLE) return;                  // no bump in a vehicle
                float h = curH, v = curV;
                if (Math.Abs(h) < 0.35f && Math.Abs(v) < 0.35f) return;
                // A Confirm press in the same frame means the player is interacting, not walking
                // into something.
                try { if (gm.player.GetButtonDown("Confirm")) return; } catch { }                  // Confirm pressed: not a push

                Direction d = gd.currentWorldMapDirection;
                int dc = 0, dr = 0;
                // Only a push that matches the facing direction counts. Rows increase southward
                // here, so south is dr = +1.
                if (d == Direction.WEST && h < 0f) dc = -1;
                else if (d == Direction.EAST && h > 0f) dc = 1;
                else if (d == Direction.SOUTH && v < 0f) dr = 1;
                else if (d == Direction.NORTH && v > 0f) dr = -1;
                else return;   // aimless stick, diagonal, or opposite direction: no commitment to bump

                int x = wPreC + dc, y = wPreR + dr;
                WorldMap wm = __instance.def;
                string label = null, kind = "wall";
                if (wm.IsOutOfBounds(x, y)) label = "Edge of the map";
                else
                {
                    foreach (WorldMapInstance.NpcInstance n in __instance.npcInstances)
                        if (n.walksUnder && n.tile.x == x && n.tile.y == y) { label = "Person"; kind = "person"; break; }
                    if (label == null && wm.IsObstacle(x, y))
                    {
                        // the tileset sprite says what the blocking tile is, same as the dungeon path
                        string obst = FriendlyTile(SpriteAt(wm.tileSprites, x, y));
                        label = Char.ToUpperInvariant(obst[0]) + obst.Substring(1);
                        if (obst != "wall") kind = "object";
                    }
                }
                if (label == null) return;
                RegisterBump(label, label + "|" + x + "," + y, kind, dc * 0.6f,
                    " world tile " + x + "," + y + " sprite " + SpriteAt(wm.tileSprites, x, y) + " dir " + d);
            }
            catch (Exception e) { LogOnce("WorldMovePost", e.ToString()); }
        }

        // Find every item a spot hands out: GetItem commands anywhere in the script tree
        // with a positive quantity, on the branches the conditions currently take.
        void FindItems(Script s, List<string> items, int depth, List<KeyValuePair<IfCommand, bool>> path)
        {
            // Recursion stops below depth 6 to bound deeply nested If trees.
            if (s == null || depth > 6) return;
            foreach (Command c in s.commands)
            {
                if (c is GetItemCommand)
                {
                    GetItemCommand g = (GetItemCommand)c;
                    if (g.quantity <= 0) continue;
                    bool under = true;
                    try
                    {
                        foreach (KeyValuePair<IfCommand, bool> ci in path)
                        {
                            bool all = true;
                            foreach (Condition cond in ci.Key.conditions)
                                if (!cond.Check(gm.dungeon)) { all = false; break; }
                            if (all != ci.Value) { under = false; break; }
                        }
                    }
                    catch { under = true; }
                    if (under) items.Add(g.name + (g.quantity <= 1 ? "" : " x " + g.quantity));
                }
                else if (c is IfCommand)
                {
                    IfCommand i = (IfCommand)c;
                    // Each branch is walked with its If and expected outcome on the path. The
                    // entry is popped afterwards so sibling commands see the right path.
                    path.Add(new KeyValuePair<IfCommand, bool>(i, true));
                    FindItems(i.thenBlock, items, depth + 1, path);
                    path.RemoveAt(path.Count - 1);
                    path.Add(new KeyValuePair<IfCommand, bool>(i, false));
                    FindItems(i.elseBlock, items, depth + 1, path);
                    path.RemoveAt(path.Count - 1);
                }
            }
        }

        HsInfo GetInfo(DungeonMap.Hotspot h)
        {
            HsInfo hi;
            if (!hsCache.TryGetValue(h, out hi))
            {
                hi = new HsInfo();
                try { Classify(h.script, hi, 0, new List<KeyValuePair<IfCommand, bool>>()); FinishClassify(hi); }
                catch (Exception e) { LogOnce("Classify", e.Message); }
                // Failed classifications are cached too, so a broken script logs once and is not
                // parsed again each frame.
                hsCache[h] = hi;
            }
            return hi;
        }

        string SpotLabel(DungeonMap.Hotspot h, HsInfo info)
        {
            DungeonInstance d = gm.dungeon;
            int colMin = TileCol(h.rect.xMin), colMax = TileCol(h.rect.xMax - 1);
            int rowBot = TileRow(h.rect.yMax - 1), rowTop = TileRow(h.rect.yMin);
            string found = null;
            int unCol = int.MaxValue, unColMax = int.MinValue, unRow = int.MaxValue, unRowMax = int.MinValue;
            for (int c = colMin; c <= colMax; c++)
                for (int r = rowBot; r <= rowTop; r++)
                {
                    // This is the overlap in pixels of the rect with column c's 16-pixel span. For
                    // a rect at x 10 to 30 and c = 1 (x 16 to 32), the overlap is 30 - 16 = 14.
                    float ox = Mathf.Min(h.rect.xMax, c * 16 + 16) - Mathf.Max(h.rect.xMin, c * 16);
                    // Tile rows grow downward while world y is negative going down. Row r covers y
                    // from -(r*16+16) to -(r*16); for r = 2 that is y -48 to -32.
                    float oy = Mathf.Min(h.rect.yMax, -(r * 16)) - Mathf.Max(h.rect.yMin, -(r * 16 + 16));
                    // A tile counts as under the spot only when at least half of it (8 of 16
                    // pixels) lies inside the rect on both axes. This stops a sliver of overlap
                    // from widening the facing band.
                    if (ox >= 8 && oy >= 8) { unCol = Math.Min(unCol, c); unColMax = Math.Max(unColMax, c); unRow = Math.Min(unRow, r); unRowMax = Math.Max(unRowMax, r); }
                }
            // When no tile is half covered, as with a rect thinner than 8 pixels, the whole rect's
            // tile span is used instead.
            if (unCol == int.MaxValue) { unCol = colMin; unColMax = colMax; unRow = rowBot; unRowMax = rowTop; }
            List<int[]> order = new List<int[]>();
            Dictionary<int, float> ovl = new Dictionary<int, float>();
            for (int c = colMin - 1; c <= colMax + 1; c++)
                for (int r = rowBot - 1; r <= rowTop + 1; r++)
                {
                    float ox = Mathf.Min(h.rect.xMax, c * 16 + 16) - Mathf.Max(h.rect.xMin, c * 16);
                    float oy = Mathf.Min(h.rect.yMax, -(r * 16)) - Mathf.Max(h.rect.yMin, -(r * 16 + 16));
                    float a = (ox > 0 && oy > 0) ? ox * oy : 0f;
                    Direction dr = h.directionRequired;
                    bool facing = (dr == Direction.NORTH && r == unRow - 1 && c >= unCol && c <= unColMax) ||
                                  (dr == Direction.SOUTH && r == unRowMax + 1 && c >= unCol && c <= unColMax) ||
                                  (dr == Direction.WEST && c == unCol - 1 && r >= unRow && r <= unRowMax) ||
                                  (dr == Direction.EAST && c == unColMax + 1 && r >= unRow && r <= unRowMax);
                    // Keys are c*1000+r and assume the spot spans fewer than 1000 rows. The facing
                    // bonus of 1000000 is larger than any overlap area can be, so a tile on the
                    // required facing side always sorts ahead of tiles merely covered by the rect.
                    ovl[c * 1000 + r] = a + (facing ? 1000000f : 0f);
                    order.Add(new int[] { c, r });
                }
            Vector2 hc = new Vector2((colMin + colMax) / 2f, (rowBot + rowTop) / 2f);
            order.Sort(delegate (int[] a, int[] b)
            {
                // The comparison runs b before a, so the highest overlap-plus-facing score comes
                // first. Ties go to the tile nearest the spot's centre by Manhattan distance.
                int o = ovl[b[0] * 1000 + b[1]].CompareTo(ovl[a[0] * 1000 + a[1]]);
                if (o != 0) return o;
                float da = Mathf.Abs(a[0] - hc.x) + Mathf.Abs(a[1] - hc.y), db = Mathf.Abs(b[0] - hc.x) + Mathf.Abs(b[1] - hc.y);
                return da.CompareTo(db);
            });
            // obstacle test on the tile arrays: the first obstacle tile around the spot
            // that is not a plain wall names it
            foreach (int[] tc in order)
            {
                if (tc[0] < 0 || tc[1] < 0 || tc[0] >= d.map.sizeXTiles || tc[1] >= d.map.sizeYTiles) continue;
                if (!d.map.tileObstacles[tc[0]][tc[1]] && !d.map.tileTopObstacles[tc[0]][tc[1]] && !d.map.tileBottomObstacles[tc[0]][tc[1]]) continue;
                string obst = FriendlyTile(d.map.tileSprites[tc[0]][tc[1]]);
                // Plain walls and the "obstacle" fallback say nothing useful about a spot, so the
                // search moves on to the next ranked tile.
                if (obst == "wall" || obst == "obstacle") continue;
                found = obst;
                break;
            }
            string label = info.kind != null ? info.kind : (found != null ? Char.ToUpperInvariant(found[0]) + found.Substring(1) : "Interactive spot");
            bool sparkling = false;
            foreach (NpcInstance n in d.npcInstances)
            {
                if (n == null || n.def == null || n.def.name != "Sparkle") continue;
                int c = TileCol(n.pos.x), r = TileRow(n.pos.y);
                // A Sparkle marks the closest plain confirm spot within 4 tiles (Manhattan
                // distance from the centre). Exits, beds and typed spots are skipped, so a sparkle
                // next to a door can still land on a nearby chest-like spot.
                DungeonMap.Hotspot best = null; float bestD = 4f;
                foreach (DungeonMap.Hotspot o in d.map.hotspots)
                {
                    if (!o.confirmRequired) continue;
                    HsInfo oi = GetInfo(o);
                    if (oi.exitLabel != null || oi.bed || oi.kind != null) continue;
                    int oColMin = TileCol(o.rect.xMin), oColMax = TileCol(o.rect.xMax - 1);
                    int oRowBot = TileRow(o.rect.yMax - 1), oRowTop = TileRow(o.rect.yMin);
                    float dd = Mathf.Abs(c - (oColMin + oColMax) / 2f) + Mathf.Abs(r - (oRowBot + oRowTop) / 2f);
                    if (dd < bestD) { bestD = dd; best = o; }
                }
                if (ReferenceEquals(best, h)) { sparkling = true; break; }
            }
            if (sparkling) label += ", sparkling";
            string speech = info.kind != null ? null : FirstMessage(h.script, 0);
            // Short speech is read as a preview only when it does not open like a speaker tag
            // ("NAME:"). The limit of 90 characters keeps the spoken label brief.
            if (speech != null && speech.Length <= 90 && !Regex.IsMatch(speech, "^[A-Z][A-Z' .]{1,24}:"))
                label += ". " + speech.TrimEnd();
            List<string> items = new List<string>();
            try { FindItems(h.script, items, 0, new List<KeyValuePair<IfCommand, bool>>()); }
            catch (Exception e) { LogOnce("FindItems", e.Message); }
            if (items.Count > 0) label = JoinSentences(label, "Has an item: " + string.Join(", ", items.ToArray()));
            return label;
        }

        // ------------------------------------------------------------ polling
        void Update()
        {
            try
            {
                if (gm == null)
                {
                    gmSearch -= Time.unscaledDeltaTime;
                    if (gmSearch <= 0f) { gmSearch = 1f; gm = UnityEngine.Object.FindObjectOfType<GameMaster>(); if (gm != null) Log("GameMaster found"); }
                }
                // Hotkeys run before the safe-mode and focus checks, so the toggles keep working
                // while the announcer is off.
                Hotkeys();                                  // before the focus gate
                if (safeMode) return;                       // announcer stays off
                if (!Application.isFocused)
                {
                    // An automated walk stops when focus is lost, so it does not keep moving
                    // unseen.
                    if (walk != null) StopWalk("Stopped", false);
                    return;
                }
                PollMenus();
                PollWorld();
            TargetTick();
                WalkTick();
                StepTick();
                DiagTick();
                DriverTick();
            }
            catch (Exception e) { LogOnce("Update", e.ToString()); }
        }
        void LateUpdate()
        {
            try { if (!safeMode && Application.isFocused) Fallback(); }
            catch (Exception e) { LogOnce("LateUpdate", e.ToString()); }
        }

        // autotest.txt in the plugin folder: scripted test input, one line per step
        void LoadDriver()
        {
            string path = System.IO.Path.Combine(pluginDir, "autotest.txt");
            // Without the file, the driver stays unloaded and no scripted input runs.
            if (!System.IO.File.Exists(path)) return;
            driverLines = new List<string>(System.IO.File.ReadAllLines(path));
            Log("TEST DRIVER: autotest.txt found, " + driverLines.Count + " lines");
        }
    }
}
