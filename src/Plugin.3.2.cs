using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace GeoMythicaAccess {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Clamping the player's tile into the rectangle c0..c1, r0..r1 gives the tile of the entry
        /// closest to the player. Example: rows 3..5 and a player on row 9 give row 5, and when the
        /// player is inside the rectangle the result is the player's own tile.
        /// </summary>
        static void NearestTile(Ent e, int pc, int pr, out int tc, out int tr) {
            tc = Clamp(pc, e.c0, e.c1);
            tr = Clamp(pr, e.r0, e.r1);
        }

        static int EntDist(Ent e, int pc, int pr) {
            NearestTile(e, pc, pr, out int tc, out int tr);
            return Math.Abs(tc - pc) + Math.Abs(tr - pr);
        }

        static string EntSpeech(Ent e, int pc, int pr) {
            NearestTile(e, pc, pr, out int tc, out int tr);
            int dc = tc - pc, dr = tr - pr;
            int d = Math.Abs(dc) + Math.Abs(dr);
            // Only interactables name a facing, because they are used by standing on a tile and
            // facing a set way.
            string face = e.cat == "interactables" && e.face != Direction.None ? ", stand there facing " + DirName(e.face) : "";
            if (d == 0) return e.label + ", here" + face;
            return e.label + ", " + Rel(dc, dr) + ", " + d + (d == 1 ? " tile" : " tiles") + face;
        }

        bool NavGate() {
            if (gm == null || gm.gameData == null || (gm.dungeon == null && gm.worldMap == null)) {
                Speak("Not in a game", true, "nav");
                return false;
            }
            if (TopMenu() != null) { Speak("Close the menu first", true, "nav"); return false; }
            return true;
        }

        void NavEnsure(bool force) {
            // The map object also identifies the area, so changing to a different dungeon or world
            // map counts as a new area.
            object map = gm.dungeon != null ? (object)gm.dungeon : gm.worldMap;
            float now = Time.realtimeSinceStartup;
            bool changed = map != navMapRef;
            // The list is rebuilt at most once a minute unless forced or the area has changed.
            if (!force && !changed && now - navBuilt < 60f) return;
            var ents = new List<Ent>();
            try {
                if (gm.dungeon != null) ScanDungeon(ents);
                else ScanWorld(ents);
            } catch (Exception e) { LogOnce("NavEnsure", e.ToString()); }
            navAllEnts = ents;
            navMapRef = map;
            navBuilt = now;
            // A selection carries over only within the same area; a new area clears it.
            if (changed) { navIdx = -1; navSelKey = null; }
            NavRefilter();
        }

        void NavRefilter() {
            if (!PlayerTile(out int pc, out int pr, out _)) return;
            var seen = new HashSet<string>();
            var list = new List<Ent>();
            foreach (var e in navAllEnts) {
                if (navCat != 0 && e.cat != CatKeys[navCat]) continue;
                // Entries with the same key are listed once; the first one in scan order is kept.
                if (!seen.Add(e.key)) continue;
                list.Add(e);
            }
            list.Sort((a, b) => {
                int c = EntDist(a, pc, pr).CompareTo(EntDist(b, pc, pr));
                // Entries at equal distance are ordered by key, so the order stays the same
                // between refilters.
                return c != 0 ? c : string.CompareOrdinal(a.key, b.key);
            });
            navList = list;
            navIdx = -1;
            // After re-sorting, the selection is found again by key, not by index, because the
            // positions change as the player moves.
            if (navSelKey != null) { for (int i = 0; i < list.Count; i++) if (list[i].key == navSelKey) { navIdx = i; break; } }
            if (navIdx < 0) navSelKey = null;
        }

        void NavSpeakSel(string prefix) {
            PlayerTile(out int pc, out int pr, out _);
            var e = navList[navIdx];
            Speak(prefix + EntSpeech(e, pc, pr) + ". " + (navIdx + 1) + " of " + navList.Count, true, "nav");
        }

        void NavStep(int dir) {
            try {
                if (!NavGate()) return;
                NavEnsure(false);
                if (navList.Count == 0) { Speak("Nothing in " + CatNames[navCat].ToLowerInvariant() + " nearby", true, "nav"); return; }
                // With nothing selected, either direction starts at the first entry, which is the
                // nearest.
                int n = navIdx >= 0 ? navIdx + dir : 0;
                if (n < 0) { navIdx = 0; NavSpeakSel("Start of list. "); return; }
                if (n >= navList.Count) { navIdx = navList.Count - 1; NavSpeakSel("End of list. "); return; }
                navIdx = n;
                navSelKey = navList[n].key;
                NavSpeakSel(null);
            } catch (Exception e) { LogOnce("NavStep", e.ToString()); Speak("Nearby list failed", true, "nav"); }
        }

        void NavCategory(int dir) {
            try {
                if (!NavGate()) return;
                // Adding the length before the modulo keeps the index from going negative when
                // moving backward from 0.
                navCat = (navCat + dir + CatNames.Length) % CatNames.Length;
                NavEnsure(true);
                navIdx = -1;
                navSelKey = null;
                Speak(CatNames[navCat] + ", " + (navList.Count > 0 ? navList.Count + (navList.Count == 1 ? " thing" : " things") : "none nearby"), true, "nav");
            } catch (Exception e) { LogOnce("NavCategory", e.ToString()); }
        }

        bool NavSelectedOrNearest() {
            NavEnsure(false);
            if (navList.Count == 0) { Speak("Nothing in " + CatNames[navCat].ToLowerInvariant() + " nearby", true, "nav"); return false; }
            if (navIdx < 0) { navIdx = 0; navSelKey = navList[0].key; }
            return true;
        }

        void NavRead() {
            try {
                if (!NavGate()) return;
                if (!NavSelectedOrNearest()) return;
                PlayerTile(out int pc, out int pr, out _);
                var e = navList[navIdx];
                Speak(EntSpeech(e, pc, pr) + ". " + DirectionsText(e, pc, pr), true, "nav");
            } catch (Exception e) { LogOnce("NavRead", e.ToString()); Speak("Directions failed", true, "nav"); }
        }

        static string MoveName(int dc, int dr) {
            string s = "";
            // Screen rows grow downward, so a negative row change means north.
            if (dr < 0) s = "north"; else if (dr > 0) s = "south";
            if (dc > 0) s += "east"; else if (dc < 0) s += "west";
            return s;
        }

        static string PathText(List<Vector2Int> p, int lastIndex) {
            var steps = new List<string>();
            var runs = new List<int>();
            for (int i = 1; i <= lastIndex && i < p.Count; i++) {
                string d = MoveName(p[i].x - p[i - 1].x, p[i].y - p[i - 1].y);
                // Consecutive steps in the same direction are merged. Example: east, east, north
                // becomes "2 east, 1 north".
                if (steps.Count > 0 && steps[steps.Count - 1] == d) runs[runs.Count - 1]++;
                else { steps.Add(d); runs.Add(1); }
            }
            if (steps.Count == 0) return "";
            var parts = new List<string>();
            // Only the first 12 runs are spoken, so long routes stay short when read aloud.
            for (int i = 0; i < steps.Count && i < 12; i++) parts.Add(runs[i] + " " + steps[i]);
            return string.Join(", ", parts.ToArray()) + (steps.Count > 12 ? ", and more" : "");
        }

        List<Vector2Int> PathTo(Ent e, int pc, int pr) {
            NearestTile(e, pc, pr, out int gc, out int gr);
            if (gm.dungeon != null) return DungeonPath(pc, pr, gc, gr, e.solid);
            if (gm.worldMap != null) return WorldPath(pc, pr, gc, gr);
            return null;
        }

        // Directions to the nearest open tile of the entry: walk the path to that
        // tile, then for anything you can stand on face it and press Confirm.
        string DirectionsText(Ent e, int pc, int pr) {
            NearestTile(e, pc, pr, out int gc, out int gr);
            int dc = gc - pc, dr = gr - pr;
            if (dc == 0 && dr == 0) return "You are standing on it." + (e.face == Direction.None ? "" : " Face " + DirName(e.face) + " and press Confirm.");
            var path = PathTo(e, pc, pr);
            if (path == null || path.Count < 2) return "No walkable route found. Straight line: " + Rel(dc, dr) + ".";
            // For a solid object the last tile of the path is the object itself, so that step is
            // left out of the spoken directions.
            int last = e.solid ? path.Count - 2 : path.Count - 1; // a solid object is reached by standing next to it
            // A last index of 0 means the only step is onto the object, so the player is already
            // beside it.
            if (last < 1) return "You are next to it. Face " + MoveName(path[1].x - path[0].x, path[1].y - path[0].y) + ".";
            string s = "Directions: " + PathText(path, last) + ".";
            if (e.solid) s += " Then face " + MoveName(path[path.Count - 1].x - path[path.Count - 2].x, path[path.Count - 1].y - path[path.Count - 2].y) + ".";
            else if (e.face != Direction.None) s += " Then face " + DirName(e.face) + " and press Confirm.";
            return s;
        }

        static List<Vector2Int> TidyPath(int w, int h, Vector2Int start, Vector2Int goal, bool diag, Func<int, int, int, int, bool> canStep) {
            int[] dx = { 0, 1, 1, 1, 0, -1, -1, -1 }, dy = { -1, -1, 0, 1, 1, 1, 0, -1 };
            int stepMin = diag ? 1 : 2;
            var dist = new Dictionary<int, int>();
            var came = new Dictionary<int, int>();
            // Each queue key packs the cost above bit 21 and the search state in the low 21 bits,
            // so the state count (width * height * 9) must stay under 2097152. Example: cost 24 at
            // state 100 becomes 24 * 2097152 + 100.
            var pq = new SortedSet<long>(); // dist * 2097152 + state, so Min is the cheapest; ties go to the lower state
            // A state is tile * 9 + the direction index of the step that entered it; 8 means no
            // step yet, so the first move pays no turn cost.
            int start0 = (start.y * w + start.x) * 9 + 8;
            dist[start0] = 0;
            pq.Add(start0);
            int found = -1, iter = 0;
            // The iteration cap bounds the search on large maps; hitting it before the goal counts
            // as no route and returns null.
            while (pq.Count > 0 && iter++ < 400000) {
                long top = pq.Min;
                pq.Remove(top);
                int cur = (int)(top & 0x1FFFFF), cd = (int)(top >> 21);
                // Stale queue entries stay in the set after a cheaper cost is found for their
                // state; this skips them.
                if (dist.TryGetValue(cur, out int known) && known < cd) continue;
                int prev = cur % 9, tile = cur / 9, x = tile % w, y = tile / w;
                // The goal test looks only at the tile, so the first arrival from any direction
                // ends the search.
                if (x == goal.x && y == goal.y) { found = cur; break; }
                // Without diagonals the step of 2 keeps only the even indices, which are north,
                // east, south and west.
                for (int i = 0; i < 8; i += stepMin) {
                    int nx = x + dx[i], ny = y + dy[i];
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    if (!canStep(x, y, dx[i], dy[i])) continue;
                    // A straight step costs 10 and a diagonal 14, and any change of direction adds
                    // 12. Example: east, east, then north costs 10 + 10 + 22 = 42, which favours
                    // routes with few turns.
                    int nd = cd + ((dx[i] == 0 || dy[i] == 0) ? 10 : 14) + ((prev == 8 || prev == i) ? 0 : 12);
                    int nstate = (ny * w + nx) * 9 + i;
                    if (dist.TryGetValue(nstate, out int old) && old <= nd) continue;
                    dist[nstate] = nd;
                    came[nstate] = cur;
                    pq.Add((long)nd * 2097152 + nstate);
                }
            }
            if (found < 0) return null;
            var path = new List<Vector2Int>();
            // Only the start state has no entry in came, so the walk back stops there and the
            // start tile is included in the path.
            for (int s = found; ; ) {
                int tile = s / 9;
                path.Add(new Vector2Int(tile % w, tile / w));
                if (!came.TryGetValue(s, out s)) break;
            }
            path.Reverse();
            return path;
        }

        static Vector2Int CombatTile(int col, int row) { return new Vector2Int(col, -row); }

        List<Vector2Int> DungeonPath(int pc, int pr, int gc, int gr, bool solid) {
            var dung = gm.dungeon;
            var pf = dung.pathfinder;
            int w = dung.map.sizeXTiles, h = dung.map.sizeYTiles;
            // The pathfinder works in coordinates with rows negated (see CombatTile), so the
            // search area covers rows from -(h - 1) to 0.
            var area = new RectInt(0, -(h - 1), w - 1, h - 1);
            List<Vector2Int> flat = pf.GetTilePathBetween(CombatTile(pc, pr), CombatTile(gc, gr), area);
            if (flat == null) return null;
            var path = new List<Vector2Int>();
            foreach (var p in flat) path.Add(new Vector2Int(p.x, -p.y));
            // Paths of one or two tiles have nothing to straighten, so the pathfinder's result is
            // used as is.
            if (path.Count < 3) return path;
            Func<int, int, bool> obst = (c, r) => pf.IsCenterPosObstacle(Util.ToPixelPos(CombatTile(c, r)));
            bool explore = dung.mode == DungeonInstance.DungeonModes.Exploring;
            List<Vector2Int> tidy = null;
            try {
                tidy = TidyPath(w, h, new Vector2Int(pc, pr), new Vector2Int(gc, gr), true, (c, r, dc, dr) => {
                    int nc = c + dc, nr = r + dr;
                    // The goal tile is exempt from the obstacle and NPC checks, so a solid target
                    // can still be routed to.
                    if ((nc != gc || nr != gr) && (obst(nc, nr) || (explore && dung.OverlapsNpc(CombatTile(nc, nr))))) return false;
                    if (dc != 0 && dr != 0) {
                        // A diagonal step is refused when either side tile it passes is blocked,
                        // so it never cuts a corner.
                        if (obst(c + dc, r) || obst(c, r + dr)) return false;
                        // A solid target may only be approached straight on, so the standing tile
                        // is beside it, never diagonal to it.
                        if (solid && nc == gc && nr == gr) return false;
                    }
                    return true;
                });
            } catch (Exception e) { LogOnce("TidyPath", e.ToString()); }
            // The smoothed path is used only when it is at most 3 tiles longer than the
            // pathfinder's, or always when the target is solid, because the solid case needs the
            // straight final approach.
            return tidy != null && (tidy.Count <= path.Count + 3 || solid) ? tidy : path;
        }

        List<Vector2Int> WorldPath(int pc, int pr, int gc, int gr) {
            var wmi = gm.worldMap;
            int w = wmi.def.sizeXTiles;
            bool flying = gm.gameData.vehicleState == GameData.VehicleStates.Flying;
            var npcTiles = new HashSet<int>();
            foreach (var npc in wmi.npcInstances) npcTiles.Add(npc.tile.y * w + npc.tile.x);
            return TidyPath(w, wmi.def.sizeYTiles, new Vector2Int(pc, pr), new Vector2Int(gc, gr), false, (c, r, dc, dr) => {
                int nc = c + dc, nr = r + dr;
                // The target tile may itself be an obstacle, such as a solid object, so only the
                // map bounds are checked for it.
                if (nc == gc && nr == gr) return !wmi.def.IsOutOfBounds(nc, nr);
                if (wmi.def.IsOutOfBounds(nc, nr)) return false;
                // While flying, terrain obstacles are ignored, but NPC tiles still block.
                if (!flying && wmi.def.IsObstacle(nc, nr)) return false;
                if (npcTiles.Contains(nr * w + nc)) return false;
                return true;
            });
        }

        // ---- Scan: a readable list. Press End to read (or start a rescan); press End again for the next page. ----
        void DoScan() {
            try {
                if (!NavGate()) return;
                float now = Time.realtimeSinceStartup;
                // Pressing again within 3 seconds of the last press moves to the next page;
                // otherwise the list is rescanned.
                if (now - scanTime < 3f && scanLines.Count > 0) {
                    scanPage++;
                    // Going past the last page announces the end and wraps back to page 0, so the
                    // next press starts from the top again.
                    if (scanPage * 8 >= scanLines.Count) { scanPage = 0; Speak("End of list. " + scanLines.Count + " in all.", true, "scan"); scanTime = now; return; }
                } else {
                    NavEnsure(true);
                    PlayerTile(out int pc, out int pr, out _);
                    scanLines.Clear();
                    foreach (var e in navList) scanLines.Add(EntSpeech(e, pc, pr));
                    scanPage = 0;
                    Log("scan " + CatNames[navCat] + ": " + scanLines.Count + " entries");
                }
                scanTime = now;
                if (scanLines.Count == 0) { Speak("Nothing in " + CatNames[navCat].ToLowerInvariant() + " nearby", true, "scan"); return; }
                int start = scanPage * 8, end = Math.Min(scanLines.Count, start + 8);
                var sb = new StringBuilder(CatNames[navCat] + ". ");
                for (int i = start; i < end; i++) sb.Append(scanLines[i] + ". ");
                if (end < scanLines.Count) sb.Append("Press End again for more.");
                Speak(sb.ToString(), true, "scan");
            } catch (Exception e) { LogOnce("DoScan", e.ToString()); Speak("List failed", true, "scan"); }
        }

        // While a test value is set or auto-walking, the movement axis reads are replaced
        // with that value or the walk's direction; the result is kept in curH / curV.
        public static void AxisPost(object[] __args, ref float __result) {
            try {
                string name = __args != null && __args.Length > 0 ? __args[0] as string : null;
                if (name == null) return;
                bool horiz = name == "Move Horizontal";
                bool vert = name == "Move Vertical";
                if (!horiz && !vert) return;
                LogAxis(horiz, __result);
                // A test value takes priority over the walk's steering.
                if (testAxisUntil > Time.realtimeSinceStartup) __result = horiz ? testH : testV;
                else if (virtActive && walk != null) { WalkSteer(); __result = horiz ? virtH : virtV; }
                if (horiz) curH = __result; else curV = __result;
            } catch (Exception e) { LogOnce("AxisPost", e.ToString()); }
        }

        // The transition log only: a hand stuck on a stick should say so once, not 300 times.
        static void LogAxis(bool horiz, float v) {
            float prev = horiz ? lastAxisH : lastAxisV;
            // Readings are grouped into three bands with a dead zone of 0.35, so small drift does
            // not register as a change.
            int now = v > 0.35f ? 1 : v < -0.35f ? -1 : 0;
            int was = prev > 0.35f ? 1 : prev < -0.35f ? -1 : 0;
            if (horiz) lastAxisH = v; else lastAxisV = v;
            if (now == was) return;
            float t = Time.realtimeSinceStartup;
            // At most about 400 changes are logged, no closer together than 50 ms.
            if (axisLogCount > 400 || t - axisLogT < 0.05f) return;
            axisLogT = t;
            axisLogCount++;
            Log("INPUT axis " + (horiz ? "horizontal" : "vertical") + " (real) " + prev.ToString("0.00") + " -> " + v.ToString("0.00"));
        }

        static Vector2 TilePix(Vector2Int t) { return Util.ToPixelPos(CombatTile(t.x, t.y)); }

        static void WalkSteer() {
            var w = walk;
            if (w == null || gm == null) { virtH = virtV = 0f; return; }
            if (w.world) {
                int pc = gm.gameData.currentWorldMapTileX, pr = gm.gameData.currentWorldMapTileY;
                virtH = virtV = 0f;
                if (w.bumping) { virtH = w.bump.x; virtV = w.bump.y; return; }
                if (w.idx >= w.path.Count) return;
                var p = w.path[w.idx];
                // On the world map the walk moves one axis at a time, horizontal first. Vertical
                // is inverted because a larger row is further south.
                if (p.x > pc) virtH = 1f; else if (p.x < pc) virtH = -1f;
                else if (p.y > pr) virtV = -1f; else if (p.y < pr) virtV = 1f;
            } else {
                if (gm.dungeon == null) { virtH = virtV = 0f; return; }
                IMovable p = gm.dungeon.GetPlayerCharacter();
                if (w.bumping) { virtH = w.bump.x; virtV = w.bump.y; return; }
                if (w.idx >= w.path.Count) { virtH = virtV = 0f; return; }
                var t = TilePix(w.path[w.idx]);
                float dx = t.x - p.pos.x, dy = t.y - p.pos.y;
                // In a dungeon the walk steers toward the next tile's pixel centre and stops
                // steering an axis once it is within 1.5 pixels.
                virtH = Mathf.Abs(dx) > 1.5f ? Mathf.Sign(dx) : 0f;
                virtV = Mathf.Abs(dy) > 1.5f ? Mathf.Sign(dy) : 0f;
            }
        }

        void NavWalk() {
            try {
                if (walk != null) { StopWalk("Stopped", true); return; }
                if (!NavGate()) return;
                if (!axisPatched) { Speak("Auto walk is not available", true, "nav"); return; }
                if (!NavSelectedOrNearest()) return;
                PlayerTile(out int pc, out int pr, out _);
                var e = navList[navIdx];
                NearestTile(e, pc, pr, out int gc, out int gr);
                if (gc == pc && gr == pr) { Speak("You are already at " + e.label, true, "nav"); return; }
                if ((gm.dungeon != null && (gm.dungeon.currentScript != null || gm.dungeon.mode != DungeonInstance.DungeonModes.Exploring)) ||
                    (gm.worldMap != null && gm.worldMap.mode != WorldMapInstance.WorldMapModes.Exploring)) { Speak("Not now", true, "nav"); return; }
                var path = PathTo(e, pc, pr);
                if (path == null || path.Count < 2) { Speak("No walkable route to " + e.label, true, "nav"); return; }
                var w = new Walk { path = path, idx = 1, target = e, label = e.label, solid = e.solid, world = gm.worldMap != null, mapRef = gm.dungeon != null ? (object)gm.dungeon : gm.worldMap };
                // The player stops on the tile before a solid object; ArriveWalk or the bump step
                // then turns the player to face it.
                if (e.solid) w.path.RemoveAt(w.path.Count - 1); // a solid object is reached by standing next to it
                if (w.path.Count < 2) { Speak("You are next to " + e.label, true, "nav"); return; }
                w.startT = w.lastMoveT = Time.realtimeSinceStartup;
                if (gm.dungeon != null) w.lastPos = ((IMovable)gm.dungeon.GetPlayerCharacter()).pos;
                // Virtual key codes 8 through 223 are polled.
                for (int vk = 8; vk < 224; vk++) if (Down(vk)) w.ignoreKeys.Add(vk); // keys that are down when the walk starts do not stop it
                walk = w;
                virtActive = true;
                Log("WALK start to " + e.label + " path " + path.Count + " tiles");
                Speak("Walking to " + e.label + ", " + (path.Count - 1) + " tiles. Press any key to stop.", true, "nav");
            } catch (Exception e) { LogOnce("NavWalk", e.ToString()); StopWalk("Walk failed", true); }
        }

        void StopWalk(string why, bool speak) {
            if (walk == null) return;
            Log("WALK stop: " + why);
            walk = null;
            virtActive = false;
            virtH = virtV = 0f;
            if (speak) Speak(why, true, "nav");
        }

        static bool IsModifierVk(int vk) {
            return (vk >= 0x10 && vk <= 0x12) || (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C || vk == 0x14 || vk == 0x90 || vk == 0x91;
        }

        // Runs on the Unity thread; advances the walk and stops it on input, arrival, an entry, or no progress.
        void WalkTick() {
            var w = walk;
            if (w == null) return;
            float now = Time.realtimeSinceStartup;
            if (gm == null || gm.gameData == null) { StopWalk("Stopped", false); return; }
            object m = gm.dungeon != null ? (object)gm.dungeon : gm.worldMap;
            if (m != w.mapRef) { StopWalk("Stopped, new area", false); return; }
            if (TopMenu() != null) { StopWalk("Stopped, menu", true); return; }
            for (int vk = 8; vk < 224; vk++) {
                // Modifier and lock keys never stop a walk.
                if (IsModifierVk(vk) || vk <= 6) continue;
                bool d = Down(vk);
                // A held key stops being ignored once it is released, so pressing it again stops
                // the walk.
                if (!d) { w.ignoreKeys.Remove(vk); continue; }
                if (w.ignoreKeys.Contains(vk)) continue;
                StopWalk("Stopped", true);
                return;
            }
            if (now - w.startT > 150f) { StopWalk("Stopped, taking too long", true); return; }
            if (w.world) {
                var wm = gm.worldMap;
                if (wm.mode != WorldMapInstance.WorldMapModes.Exploring) { StopWalk("Stopped", true); return; }
                int pc = gm.gameData.currentWorldMapTileX, pr = gm.gameData.currentWorldMapTileY;
                // Any later path tile the player stands on moves the walk past it, so a skipped
                // tile does not stall progress.
                for (int i = w.idx; i < w.path.Count; i++) if (w.path[i].x == pc && w.path[i].y == pr) { w.idx = i + 1; w.lastMoveT = now; }
                // The bump is a short push toward a solid target to face it; arrival is announced
                // once the push time runs out.
                if (w.bumping) { if (now > w.bumpUntil) { w.bumping = false; ArriveWalk(w); } return; }
                if (w.idx >= w.path.Count) {
                    if (w.solid && w.target != null) {
                        NearestTile(w.target, pc, pr, out int gc, out int gr);
                        int sx = Math.Sign(gc - pc), sy = Math.Sign(gr - pr);
                        // On the world map a diagonal bump is reduced to horizontal only.
                        if (sx != 0 && sy != 0) sy = 0;
                        w.bump = new Vector2(sx, -sy);
                        w.bumping = true;
                        w.bumpUntil = now + 0.35f;
                        return;
                    }
                    ArriveWalk(w);
                    return;
                }
                if (now - w.lastMoveT > 2.5f && !Repath(w, pc, pr)) StopWalk("Stopped, blocked", true);
            } else {
                var dung = gm.dungeon;
                // A running script usually means an exit was used, so the stop is spoken for every
                // target except exits.
                if (dung.currentScript != null) { StopWalk("Stopped", w.target == null || w.target.cat != "exits"); return; }
                if (dung.mode != DungeonInstance.DungeonModes.Exploring) { StopWalk(dung.mode == DungeonInstance.DungeonModes.InCombat ? "Stopped, combat" : "Stopped", true); return; }
                IMovable p = dung.GetPlayerCharacter();
                if (w.bumping) { if (now > w.bumpUntil) { w.bumping = false; ArriveWalk(w); } return; }
                int col = TileCol(p.pos.x), row = TileRow(p.pos.y);
                for (int i = w.idx; i < w.path.Count; i++) if (w.path[i].x == col && w.path[i].y == row) w.idx = i + 1;
                // The walk also counts as arrived when the player is within 3 pixels of the last
                // tile's centre before the row and column match.
                if (w.idx >= w.path.Count || (w.idx == w.path.Count - 1 && Vector2.Distance(TilePix(w.path[w.idx]), p.pos) < 3f)) {
                    if (w.solid && w.target != null) {
                        NearestTile(w.target, col, row, out int gc, out int gr);
                        int sx = Math.Sign(gc - col), sy = Math.Sign(gr - row);
                        // A diagonal bump in a dungeon keeps the axis with the larger distance.
                        if (sx != 0 && sy != 0) { if (Math.Abs(gc - col) >= Math.Abs(gr - row)) sy = 0; else sx = 0; }
                        w.bump = new Vector2(sx, -sy);
                        w.bumping = true;
                        w.bumpUntil = now + 0.2f;
                        return;
                    }
                    ArriveWalk(w);
                    return;
                }
                if ((p.pos - w.lastPos).magnitude > 0.4f) { w.lastPos = p.pos; w.lastMoveT = now; }
                else if (now - w.lastMoveT > 1.2f && !Repath(w, col, row)) StopWalk("Stopped, blocked", true);
            }
        }

        bool Repath(Walk w, int pc, int pr) {
            // Each walk is replanned at most twice; after that a block stops it.
            if (w.repaths >= 2 || w.target == null) return false;
            w.repaths++;
            var path = PathTo(w.target, pc, pr);
            if (path == null || path.Count < 2) return false;
            if (w.solid) path.RemoveAt(path.Count - 1);
            if (path.Count < 2) return false;
            w.path = path;
            w.idx = 1;
            w.lastMoveT = Time.realtimeSinceStartup;
            if (gm.dungeon != null) w.lastPos = ((IMovable)gm.dungeon.GetPlayerCharacter()).pos;
            Log("WALK repath " + w.repaths);
            return true;
        }

        void ArriveWalk(Walk w) {
            // The label, solid flag and facing are copied before StopWalk clears the walk.
            string label = w.label;
            bool solid = w.solid;
            Direction face = w.target != null ? w.target.face : Direction.None;
            StopWalk("Arrived", false);
            Speak((solid ? "Next to " + label : "Arrived at " + label) + (face == Direction.None ? "" : ". Face " + DirName(face) + " and press Confirm."), true, "nav");
        }

        string LevelName(string path) {
            string cached;
            if (levelNames.TryGetValue(path, out cached)) return cached;
            string name = null;
            try {
                var ta = Resources.Load<TextAsset>("Levels/" + path);
                if (ta != null) {
                    // Only the first 600 characters of the level file are searched for the display
                    // name.
                    int n = Math.Min(ta.text.Length, 600);
                    var m = System.Text.RegularExpressions.Regex.Match(ta.text.Substring(0, n), "displayName=\"([^\"]*)\"");
                    if (m.Success) name = m.Groups[1].Value;
                }
            } catch (Exception e) { LogOnce("LevelName", e.Message); }
            if (name == null) {
                int slash = path.LastIndexOf('/');
                // Without a display name, the last segment of the path is used, and the result is
                // cached so the file is loaded only once.
                name = slash < 0 ? path : path.Substring(slash + 1);
            }
            levelNames[path] = name;
            return name;
        }
    }
}
