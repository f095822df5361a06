/*
 * Speaks game state on hotkeys, guides the player to nearby entities, and drives a combat
 * auto-walk toward an enemy. The nearby feature keeps shared state: NavEnsure rebuilds navAllEnts
 * from the dungeon or world scanner, and NavRefilter narrows it to the category in navCat, removes
 * duplicates and sorts it into navList by distance. navIdx and navSelKey hold the selection across
 * rebuilds. NavStep, NavRead and DoScan speak from navList, and DirectionsText turns a route from
 * DungeonPath or WorldPath into run-length spoken moves. The combat half creates or retargets the
 * CWalk held in cwalk, and StopCWalk ends it and clears the cwH and cwV axes.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Speaks "Not in a game" unless both gm and its gameData exist. Any exception goes only to
        /// LogOnce, so a failing hotkey stays silent.
        /// </summary>
        void DoMoney()
        {
            try
            {
                Speak((gm == null || gm.gameData == null) ? "Not in a game" : ("Money " + AllMoney()), true, "hotkey");
            }
            catch (Exception e) { LogOnce("DoMoney", e.ToString()); }
        }

        /// <summary>
        /// i is a party slot from 0 to 2, or negative for all three. With i=1 only slot 1 is read,
        /// and an empty slot says "No party member in slot 2". With i=-1 empty slots are skipped
        /// silently and members are joined with ". ".
        /// </summary>
        void DoParty(int i)
        {
            try
            {
                if (gm == null || gm.gameData == null) { Speak("Not in a game", true, "hotkey"); return; }
                var sb = new StringBuilder();
                for (int k = 0; k < 3; k++)
                {
                    if (i >= 0 && k != i) continue;
                    var c = gm.gameData.party[k];
                    if (c == null) { if (i >= 0) sb.Append("No party member in slot " + (k + 1)); continue; }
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
                // An empty quest list gets its own message rather than an empty utterance.
                if (gm.gameData.quests.Count == 0) { Speak("No quests", true, "hotkey"); return; }
                var sb = new StringBuilder();
                foreach (var q in gm.gameData.quests)
                {
                    sb.Append(q.name + ". " + q.description + " ");
                }
                Speak(sb.ToString(), true, "hotkey");
            }
            catch (Exception e) { LogOnce("DoQuests", e.ToString()); }
        }

        /// <summary>
        /// Any value other than the eight listed, including Direction.None, falls through to "no
        /// direction".
        /// </summary>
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

        // ----- Nearby -------------------------------------------------------
        // One tile is 16 world units; rows grow downward because the tile row
        // is the negative of the world y.
        static int TileCol(float x) { return (int)(x / 16f); }
        /// <summary>
        /// The cast truncates toward zero before negating, so y=-40 gives -2.5, then -2, then row
        /// 2.
        /// </summary>
        static int TileRow(float y) { return -(int)(y / 16f); }

        /// <summary>
        /// Columns are spoken before rows, and a positive dr means south because rows grow
        /// downward. For example, dc=-3 and dr=2 give "3 west 2 south".
        /// </summary>
        static string Rel(int dc, int dr)
        {
            if (dc == 0 && dr == 0) return "here";
            var parts = new List<string>();
            if (dc != 0) parts.Add(Math.Abs(dc) + (dc > 0 ? " east" : " west"));
            if (dr != 0) parts.Add(Math.Abs(dr) + (dr > 0 ? " south" : " north"));
            return string.Join(" ", parts.ToArray());
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Swaps corners so that c0 ≤ c1 and r0 ≤ r1. The key is built from the category, the label
        /// and the normalised rectangle, so the same entity added twice gets the same key and
        /// NavRefilter keeps only one copy.
        /// </summary>
        static void AddEnt(List<Ent> list, string cat, string label, bool solid, int c0, int r0, int c1, int r1)
        {
            var e = new Ent { cat = cat, label = label, solid = solid,
                c0 = Math.Min(c0, c1), c1 = Math.Max(c0, c1), r0 = Math.Min(r0, r1), r1 = Math.Max(r0, r1) };
            e.key = cat + "|" + label + "|" + e.c0 + "," + e.r0 + "," + e.c1 + "," + e.r1;
            list.Add(e);
        }

        /// <summary>
        /// Clamping the player tile into the entity rectangle gives the rectangle tile closest to
        /// the player. If the player stands inside the rectangle, that tile is the player's own.
        /// </summary>
        static void NearestTile(Ent e, int pc, int pr, out int tc, out int tr)
        {
            tc = Clamp(pc, e.c0, e.c1);
            tr = Clamp(pr, e.r0, e.r1);
        }

        /// <summary>
        /// Manhattan distance to the nearest tile. For example, columns 5 to 7 on row 2 with the
        /// player at (10,4) give the tile (7,2) and a distance of 3+2=5.
        /// </summary>
        static int EntDist(Ent e, int pc, int pr)
        {
            int tc, tr; NearestTile(e, pc, pr, out tc, out tr);
            return Math.Abs(tc - pc) + Math.Abs(tr - pr);
        }

        static string EntSpeech(Ent e, int pc, int pr)
        {
            int tc, tr; NearestTile(e, pc, pr, out tc, out tr);
            int dc = tc - pc, dr = tr - pr, dist = Math.Abs(dc) + Math.Abs(dr);
            // Only interactables with a facing get the hint about where to stand and face.
            string face = (e.cat == "interactables" && e.face != Direction.None) ? ", stand there facing " + DirName(e.face) : "";
            if (dist == 0) return e.label + ", here" + face;
            // For the example above this speaks "label, 3 west 2 north, 5 tiles", using singular
            // "tile" only at distance 1.
            return e.label + ", " + Rel(dc, dr) + ", " + dist + (dist == 1 ? " tile" : " tiles") + face;
        }

        bool NavGate()
        {
            // Navigation needs game data plus either a dungeon or a world map, and no menu open
            // according to TopMenu.
            if (gm == null || gm.gameData == null || (gm.dungeon == null && gm.worldMap == null))
            { Speak("Not in a game", true, "nav"); return false; }
            if (TopMenu() != null) { Speak("Close the menu first", true, "nav"); return false; }
            return true;
        }

        void NavEnsure(bool force)
        {
            // The current map object is the identity used to notice a map change, and the dungeon
            // wins when both exist.
            var cur = gm.dungeon != null ? (object)gm.dungeon : (object)gm.worldMap;
            float now = Time.realtimeSinceStartup;
            bool fresh = cur != navMapRef;
            // Rebuilds only when forced, on a new map, or 60 seconds after the last build. On this
            // early return navList keeps its previous order even if the player has moved.
            if (!force && !fresh && now - navBuilt < 60f) return;
            var list = new List<Ent>();
            try
            {
                if (gm.dungeon != null) ScanDungeon(list);
                else ScanWorld(list);
            }
            catch (Exception e) { LogOnce("NavEnsure", e.ToString()); }
            // The list is stored and timestamped even when scanning threw, so a partial list stays
            // cached until the next rebuild.
            navAllEnts = list; navMapRef = cur; navBuilt = now;
            // A selection from a previous map would point at nothing, so it is cleared.
            if (fresh) { navIdx = -1; navSelKey = null; }
            NavRefilter();
        }

        /// <summary>
        /// Does nothing if the player tile is unknown, leaving navList as it was. A navCat of 0
        /// admits every category.
        /// </summary>
        void NavRefilter()
        {
            int pc, pr; Direction f;
            if (!PlayerTile(out pc, out pr, out f)) return;
            var seen = new HashSet<string>();
            var list = new List<Ent>();
            foreach (var e in navAllEnts)
            {
                if (navCat != 0 && e.cat != CatKeys[navCat]) continue;
                // HashSet.Add returns false for a repeated key, so the first entity with each key
                // is kept.
                if (!seen.Add(e.key)) continue;
                list.Add(e);
            }
            list.Sort(delegate(Ent a, Ent b) {
                int r = EntDist(a, pc, pr).CompareTo(EntDist(b, pc, pr));
                // Ties in distance are broken by key, so entities at equal range keep a stable
                // order between refilters.
                return r != 0 ? r : string.CompareOrdinal(a.key, b.key);
            });
            navList = list; navIdx = -1;
            // Restores the selection by key, because indexes shift after re-sorting. If the
            // selected entity is gone, the selection is dropped.
            if (navSelKey != null)
                for (int i = 0; i < list.Count; i++) if (list[i].key == navSelKey) { navIdx = i; break; }
            if (navIdx < 0) navSelKey = null;
        }

        /// <summary>
        /// navIdx must already be a valid index into navList. The spoken text ends with the
        /// position, for example "3 of 12".
        /// </summary>
        void NavSpeakSel(string prefix)
        {
            int pc, pr; Direction f; PlayerTile(out pc, out pr, out f);
            var e = navList[navIdx];
            Speak((prefix ?? "") + EntSpeech(e, pc, pr) + ". " + (navIdx + 1) + " of " + navList.Count, true, "nav");
        }

        void NavStep(int dir)
        {
            try
            {
                if (!NavGate()) return;
                NavEnsure(false);
                if (navList.Count == 0) { Speak("Nothing in " + CatNames[navCat].ToLowerInvariant() + " nearby", true, "nav"); return; }
                // With no selection the first press selects index 0, the nearest entity, whichever
                // way dir points.
                int idx = navIdx >= 0 ? navIdx + dir : 0;
                // At either end the index is clamped and the edge is announced instead of
                // wrapping.
                if (idx < 0) { navIdx = 0; NavSpeakSel("Start of list. "); return; }
                if (idx >= navList.Count) { navIdx = navList.Count - 1; NavSpeakSel("End of list. "); return; }
                navIdx = idx;
                navSelKey = navList[idx].key;
                NavSpeakSel(null);
            }
            catch (Exception e) { LogOnce("NavStep", e.ToString()); Speak("Nearby list failed", true, "nav"); }
        }

        void NavCategory(int dir)
        {
            try
            {
                if (!NavGate()) return;
                // Adding the array length keeps the modulo positive. With four names, navCat 0 and
                // dir -1 give (0-1+4)%4=3, the last category.
                navCat = (navCat + dir + CatNames.Length) % CatNames.Length;
                // A forced rebuild makes the spoken count match the new filter. The selection is
                // then cleared, so the next step starts from the nearest entity.
                NavEnsure(true);
                navIdx = -1; navSelKey = null;
                Speak(CatNames[navCat] + ", " + (navList.Count == 0 ? "none nearby" : navList.Count + (navList.Count == 1 ? " thing" : " things")), true, "nav");
            }
            catch (Exception e) { LogOnce("NavCategory", e.ToString()); }
        }

        bool NavSelectedOrNearest()
        {
            NavEnsure(false);
            if (navList.Count == 0) { Speak("Nothing in " + CatNames[navCat].ToLowerInvariant() + " nearby", true, "nav"); return false; }
            // With nothing selected, the nearest entity becomes the selection so repeated reads
            // stay on it.
            if (navIdx < 0) { navIdx = 0; navSelKey = navList[0].key; }
            return true;
        }

        void NavRead()
        {
            try
            {
                if (!NavGate()) return;
                if (!NavSelectedOrNearest()) return;
                int pc, pr; Direction f; PlayerTile(out pc, out pr, out f);
                var e = navList[navIdx];
                Speak(EntSpeech(e, pc, pr) + ". " + DirectionsText(e, pc, pr), true, "nav");
            }
            catch (Exception e) { LogOnce("NavRead", e.ToString()); Speak("Directions failed", true, "nav"); }
        }

        /// <summary>
        /// The vertical part comes first, so dc=1 and dr=-1 give "northeast". A zero move gives an
        /// empty string.
        /// </summary>
        static string MoveName(int dc, int dr)
        {
            string v = "";
            if (dr < 0) v += "north"; else if (dr > 0) v += "south";
            if (dc > 0) v += "east"; else if (dc < 0) v += "west";
            return v;
        }

        /// <summary>
        /// Run-length encodes the moves from step 1 up to lastIndex. The moves east, east, south
        /// become "2 east, 1 south", and only the first 12 runs are spoken.
        /// </summary>
        static string PathText(List<Vector2Int> p, int lastIndex)
        {
            var names = new List<string>(); var counts = new List<int>();
            for (int i = 1; i <= lastIndex && i < p.Count; i++)
            {
                string n = MoveName(p[i].x - p[i - 1].x, p[i].y - p[i - 1].y);
                if (names.Count > 0 && names[names.Count - 1] == n) counts[counts.Count - 1]++;
                else { names.Add(n); counts.Add(1); }
            }
            if (names.Count == 0) return "";
            var parts = new List<string>();
            for (int i = 0; i < names.Count && i < 12; i++) parts.Add(counts[i] + " " + names[i]);
            return string.Join(", ", parts.ToArray()) + (names.Count > 12 ? ", and more" : "");
        }

        List<Vector2Int> PathTo(Ent e, int pc, int pr)
        {
            // The goal is the entity tile nearest the player, not the rectangle's corner.
            int gc, gr; NearestTile(e, pc, pr, out gc, out gr);
            if (gm.dungeon != null) return DungeonPath(pc, pr, gc, gr, e.solid);
            if (gm.worldMap != null) return WorldPath(pc, pr, gc, gr);
            return null;
        }

        string DirectionsText(Ent e, int pc, int pr)
        {
            int gc, gr; NearestTile(e, pc, pr, out gc, out gr);
            // On the goal tile, only a facing instruction remains, and only if the entity has a
            // facing.
            if (gc == pc && gr == pr) return "You are standing on it." + (e.face == Direction.None ? "" : " Face " + DirName(e.face) + " and press Confirm.");
            var p = PathTo(e, pc, pr);
            // A null route and a one-tile route both fall back to a straight-line description.
            if (p == null || p.Count < 2) return "No walkable route found. Straight line: " + Rel(gc - pc, gr - pr) + ".";
            // A solid entity cannot be entered, so the final step onto it is dropped from the
            // moves and spoken as a facing. A 4-tile route to a solid chest therefore speaks two
            // moves and then "Then face" the direction of the third.
            int last = e.solid ? p.Count - 2 : p.Count - 1;
            // A 2-tile route to a solid entity leaves no moves, so the player is told only which
            // way to face.
            if (last < 1) return "You are next to it. Face " + MoveName(p[1].x - p[0].x, p[1].y - p[0].y) + ".";
            string s = "Directions: " + PathText(p, last) + ".";
            if (e.solid) s += " Then face " + MoveName(p[p.Count - 1].x - p[p.Count - 2].x, p[p.Count - 1].y - p[p.Count - 2].y) + ".";
            else if (e.face != Direction.None) s += " Then face " + DirName(e.face) + " and press Confirm.";
            return s;
        }

        // Dijkstra on the grid, with 8 neighbours when diag is set and 4
        // otherwise. Straights cost 10, diagonals 14, and a change of
        // direction adds 12, so routes keep long straight runs. canStep says
        // whether one move is walkable.
        static List<Vector2Int> TidyPath(int w, int h, Vector2Int start, Vector2Int goal, bool diag,
            Func<int, int, int, int, bool> canStep)
        {
            // Direction indexes 0 to 7 run clockwise from north (dy -1), and an odd index is a
            // diagonal. A step of 2 visits only 0, 2, 4 and 6.
            int[] dx = new int[] { 0, 1, 1, 1, 0, -1, -1, -1 };
            int[] dy = new int[] { -1, -1, 0, 1, 1, 1, 0, -1 };
            int inc = diag ? 1 : 2;
            var dist = new Dictionary<int, int>();
            var from = new Dictionary<int, int>();
            var pq = new SortedSet<long>();
            // A node is cell*9 plus the arrival direction, with 8 meaning the start, which has no
            // direction yet. Keeping direction in the node lets the turn penalty be exact.
            int startNode = (start.y * w + start.x) * 9 + 8;
            dist[startNode] = 0;
            pq.Add(startNode);
            int goalNode = -1; int it = 0;
            // Stops after 400000 pops. If the goal was not popped by then, the result is null.
            while (pq.Count > 0 && it++ < 400000)
            {
                long item = pq.Min; pq.Remove(item);
                // Queue items pack the distance above bit 21 and the node into the low 21 bits, so
                // every node id must stay below 2097152, that is w*h*9 under that limit.
                int node = (int)(item & 0x1FFFFF), d = (int)(item >> 21);
                // Stale queue entries from earlier, worse relaxations are skipped.
                int best; if (dist.TryGetValue(node, out best) && best < d) continue;
                int st = node % 9, cell = node / 9, cx = cell % w, cy = cell / w;
                // The goal is tested on pop, so the first state popped at the goal cell is the
                // cheapest over all arrival directions.
                if (cx == goal.x && cy == goal.y) { goalNode = node; break; }
                for (int dir = 0; dir < 8; dir += inc)
                {
                    int ax = dx[dir], ay = dy[dir];
                    int nx = cx + ax, ny = cy + ay;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    if (!canStep(cx, cy, ax, ay)) continue;
                    // Going east twice from the start and then south costs 10+10+(10+12)=42,
                    // because only the turn adds 12.
                    int nd = d + (ax == 0 || ay == 0 ? 10 : 14) + ((st == 8 || st == dir) ? 0 : 12);
                    int ni = (ny * w + nx) * 9 + dir;
                    int old; if (dist.TryGetValue(ni, out old) && old <= nd) continue;
                    dist[ni] = nd; from[ni] = node;
                    pq.Add((long)nd * 2097152L + ni);
                }
            }
            if (goalNode < 0) return null;
            var path = new List<Vector2Int>();
            int cur = goalNode;
            // The start node has no entry in from, which ends the walk back. The returned path
            // includes both the start and the goal.
            while (true) { int c = cur / 9; path.Add(new Vector2Int(c % w, c / w)); if (!from.TryGetValue(cur, out cur)) break; }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// The pathfinder's y is the negative of the row.
        /// </summary>
        static Vector2Int CombatTile(int col, int row) { return new Vector2Int(col, -row); }

        List<Vector2Int> DungeonPath(int pc, int pr, int gc, int gr, bool solid)
        {
            var d = gm.dungeon; var pf = d.pathfinder;
            int w = d.map.sizeXTiles, h = d.map.sizeYTiles;
            // Limits the pathfinder's search to the map in its negative-y coordinates.
            var bounds = new RectInt(0, -(h - 1), w - 1, h - 1);
            var raw = pf.GetTilePathBetween(CombatTile(pc, pr), CombatTile(gc, gr), bounds);
            if (raw == null) return null;
            var path = new List<Vector2Int>();
            foreach (var t in raw) path.Add(new Vector2Int(t.x, -t.y));
            // Routes under 3 tiles have no room to tidy, so the pathfinder's route is used as is.
            if (path.Count < 3) return path;
            Func<int, int, bool> obst = delegate(int c, int r) { return pf.IsCenterPosObstacle(Util.ToPixelPos(CombatTile(c, r))); };
            bool explore = d.mode == DungeonInstance.DungeonModes.Walk;
            List<Vector2Int> tidy = null;
            try
            {
                tidy = TidyPath(w, h, new Vector2Int(pc, pr), new Vector2Int(gc, gr), true,
                    delegate(int c, int r, int dc, int dr) {
                        int nx = c + dc, ny = r + dr;
                        // The goal cell is exempt from the obstacle and NPC checks, so a solid or
                        // occupied goal can still be reached. NPCs block only in Walk mode.
                        if (!(nx == gc && ny == gr)) { if (obst(nx, ny)) return false; if (explore && d.OverlapsNpc(CombatTile(nx, ny))) return false; }
                        if (dc != 0 && dr != 0)
                        {
                            // A diagonal needs both orthogonal neighbours clear, so it never cuts
                            // a corner.
                            if (obst(c + dc, r) || obst(c, r + dr)) return false;
                            // Entering a solid goal diagonally is refused, so the final facing is
                            // always a cardinal direction.
                            if (solid && nx == gc && ny == gr) return false;
                        }
                        return true;
                    });
            }
            catch (Exception ex) { LogOnce("TidyPath", ex.ToString()); }
            // The tidy route is kept if it is at most 3 tiles longer than the pathfinder's, and
            // always for solid goals. If TidyPath threw or found nothing, the pathfinder's route
            // is used.
            if (tidy != null && (tidy.Count <= path.Count + 3 || solid)) return tidy;
            return path;
        }

        List<Vector2Int> WorldPath(int pc, int pr, int gc, int gr)
        {
            var wm = gm.worldMap;
            int w = wm.def.sizeXTiles, h = wm.def.sizeYTiles;
            // While flying, terrain obstacles are ignored, but NPC tiles and the map bounds still
            // block.
            bool flying = gm.gameData.vehicleState == GameData.VehicleStates.Flying;
            var npcTiles = new HashSet<int>();
            foreach (var inst in wm.npcInstances) npcTiles.Add(inst.tile.y * w + inst.tile.x);
            // Moves on the world map are orthogonal only.
            return TidyPath(w, h, new Vector2Int(pc, pr), new Vector2Int(gc, gr), false,
                delegate(int c, int r, int dc, int dr) {
                    int nx = c + dc, ny = r + dr;
                    // The goal tile is accepted whenever it is inside the map, even if it holds an
                    // obstacle or an NPC.
                    if (nx == gc && ny == gr) return !wm.def.IsOutOfBounds(nx, ny);
                    if (wm.def.IsOutOfBounds(nx, ny)) return false;
                    if (!flying && wm.def.IsObstacle(nx, ny)) return false;
                    if (npcTiles.Contains(ny * w + nx)) return false;
                    return true;
                });
        }

        void DoScan()
        {
            try
            {
                if (!NavGate()) return;
                float now = Time.realtimeSinceStartup;
                // Presses within 3 seconds of the last one page on in groups of 8. With 19 lines,
                // the pages are 1–8, 9–16 and 17–19, then "End of list", and the next quick press
                // starts again from 1.
                if (now - scanTime < 3f && scanLines.Count > 0)
                {
                    scanPage++;
                    // Past the last page, the end is announced and the next press reads page 0 again.
                    if (scanPage * 8 >= scanLines.Count)
                    { scanPage = -1; Speak("End of list. " + scanLines.Count + " in all.", true, "scan"); scanTime = now; return; }
                }
                else
                {
                    // A slower press forces a rebuild and captures the spoken text now, so later
                    // pages show distances as they were at scan time.
                    NavEnsure(true);
                    int pc, pr; Direction f; PlayerTile(out pc, out pr, out f);
                    scanLines.Clear();
                    foreach (var e in navList) scanLines.Add(EntSpeech(e, pc, pr));
                    scanPage = 0;
                    Log("scan " + CatNames[navCat] + ": " + scanLines.Count + " entries");
                }
                scanTime = now;
                if (scanLines.Count == 0) { Speak("Nothing in " + CatNames[navCat].ToLowerInvariant() + " nearby", true, "scan"); return; }
                // A page beyond the end cannot occur here, since the check above wraps it to -1
                // and returns.
                int st = scanPage * 8; int en = Math.Min(scanLines.Count, st + 8);
                var sb = new StringBuilder(CatNames[navCat] + ". ");
                for (int i = st; i < en; i++) sb.Append(scanLines[i] + ". ");
                if (en < scanLines.Count) sb.Append("Press End again for more.");
                Speak(sb.ToString(), true, "scan");
            }
            catch (Exception e) { LogOnce("DoScan", e.ToString()); Speak("List failed", true, "scan"); }
        }

        // ----- Combat walk ----------------------------------------------------
        void CombatWalkKey()
        {
            try
            {
                // The key toggles: pressing it during a walk stops that walk.
                if (cwalk != null) { StopCWalk("Stopped", true); return; }
                if (!Sfx.combatWalkOn) { Speak("Combat walk is off", true, "target"); return; }
                // Without the axis patch there is no way to feed movement, so the walk is refused.
                if (!axisPatched) { Speak("Auto walk is not available", true, "target"); return; }
                var p = FightPlayer();
                if (p == null) { Speak("Not in a fight", true, "target"); return; }
                bool isExplicit;
                var t = ResolveTarget(p, false, out isExplicit);
                if (t == null)
                {
                    t = NearestEnemy(p);
                    // A fallback nearest enemy is stored as the auto target, so later targeting
                    // keeps using it.
                    if (t != null) { autoTarget = t; autoTargetPlayer = p; tgtLast = t; tgtHadExplicit = true; }
                }
                if (t == null) { Speak("No enemies left", true, "target"); return; }
                // Already in reach, the player turns and gets a panned cue, and no walk starts.
                if (InReach(p, t))
                {
                    FaceTarget(p, t);
                    Sfx.Play("in_range", Sfx.hitVol * 0.8f, PanFor(p, t), 1f);
                    Speak("In range, " + ShortName(t), true, "target");
                    return;
                }
                var cw = new CWalk { target = t, player = p };
                cw.startT = cw.lastMoveT = Time.realtimeSinceStartup;
                cw.lastPos = ((IMovable)p).pos;
                // Records which key codes from 8 to 223 are held down at the moment the walk
                // starts.
                for (int k = 8; k < 224; k++) if (Down(k)) cw.ignoreKeys.Add(k);
                cwalk = cw;
                // The walk starts with zeroed axes.
                cwH = cwV = 0f;
                int tx, ty; TileDelta(p, t, out tx, out ty);
                Log("CWALK start to " + t.GetCombatName() + " dx " + tx + " dyNorth " + ty);
                Speak("Walking to " + ShortName(t), true, "target");
            }
            catch (Exception e) { LogOnce("CombatWalkKey", e.ToString()); StopCWalk("Walk failed", true); }
        }

        /// <summary>
        /// While a walk is running, ResolveTarget is skipped and the nearest enemy is taken on each
        /// call.
        /// </summary>
        void TargetAndWalk(CharacterInstance p)
        {
            try
            {
                ActorInstance t = null;
                bool isExplicit;
                if (cwalk == null) t = ResolveTarget(p, false, out isExplicit);
                if (t == null) t = NearestEnemy(p);
                if (t == null) { StopCWalk("No enemies left", false); Speak("No enemies left", true, "target"); return; }
                // The chosen target always becomes the stored auto target, even if it was only the
                // nearest enemy.
                autoTarget = t; autoTargetPlayer = p; tgtLast = t; tgtHadExplicit = true;
                int tx, ty; TileDelta(p, t, out tx, out ty);
                if (InReach(p, t))
                {
                    StopCWalk("In range (T)", false);
                    FaceTarget(p, t);
                    Sfx.Play("in_range", Sfx.hitVol * 0.8f, PanFor(p, t), 1f);
                    Speak(ShortName(t) + ", in range", true, "target");
                    return;
                }
                // For the same player the walk is kept and only retargeted. The route and stuck
                // count are reset, while lastPos and ignoreKeys carry over.
                if (cwalk != null && (object)cwalk.player == (object)p)
                {
                    cwalk.target = t;
                    cwalk.path = null;
                    cwalk.stuck = 0;
                    cwalk.startT = Time.realtimeSinceStartup;
                    Log("CWALK retarget (T) to " + t.GetCombatName());
                }
                else
                {
                    var cw = new CWalk { target = t, player = p };
                    cw.startT = cw.lastMoveT = Time.realtimeSinceStartup;
                    cw.lastPos = ((IMovable)p).pos;
                    for (int k = 8; k < 224; k++) if (Down(k)) cw.ignoreKeys.Add(k);
                    cwalk = cw;
                    cwH = cwV = 0f;
                    Log("CWALK start (T) to " + t.GetCombatName() + " dx " + tx + " dyNorth " + ty);
                }
                Speak(ShortName(t) + ", " + RelNorth(tx, ty), true, "target");
            }
            catch (Exception e) { LogOnce("TargetAndWalk", e.ToString()); StopCWalk("Walk failed", true); }
        }

        void StopCWalk(string why, bool speak)
        {
            // Safe to call with no walk running, which makes it a no-op.
            if (cwalk == null) return;
            Log("CWALK stop: " + why + " after " + (Time.realtimeSinceStartup - cwalk.startT).ToString("0.0") + " s");
            cwalk = null;
            cwH = cwV = 0f;
            if (speak) Speak(why, true, "target");
        }

        static float PanFor(ActorInstance from, ActorInstance to)
        {
            int tx, ty; TileDelta(from, to, out tx, out ty);
            // The pan grows 0.125 per column from 0.5 and is capped at 1. For example, tx=-3 gives
            // -0.875, tx=1 gives 0.625, and the same column gives a centred 0.
            return tx == 0 ? 0f : Mathf.Sign(tx) * Mathf.Clamp(0.5f + Math.Abs(tx) * 0.125f, 0.5f, 1f);
        }

        static void FaceTarget(CharacterInstance p, ActorInstance t)
        {
            float fx = ((IMovable)t).pos.x - ((IMovable)p).pos.x;
            float fy = ((IMovable)t).pos.y - ((IMovable)p).pos.y;
            // Faces along the dominant axis, and ties go horizontal. World y grows upward, so a
            // negative fy means the target is south.
            if (Mathf.Abs(fx) >= Mathf.Abs(fy)) ((IMovable)p).direction = fx < 0f ? Direction.West : Direction.East;
            else ((IMovable)p).direction = fy < 0f ? Direction.South : Direction.North;
        }
    }
}
