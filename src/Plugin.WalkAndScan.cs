/*
 * Part of the accessibility plugin class: it turns combat results into positioned sounds,
 * overrides the game's two movement axes, and drives an auto walk along a computed tile path.
 * ExecPost consumes the enemy HP snapshot in hitSnap to find which enemy was struck. NavWalk
 * builds a Walk and sets walk and virtActive, after which AxisPost feeds WalkSteer's virtH and
 * virtV to the game on every axis read. WalkTick advances, bumps, repaths or ends that walk
 * through StopWalk and ArriveWalk. ScanDungeon and ScanWorld list nearby things, using Classify
 * and LockedReason to label hotspots, while Fallback speaks on-screen text once it stops changing,
 * and DiagTick logs input and state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ----- Sound effects -----

        // Enemy HPs before the player's action, and the enemies whose defeat has sounded.
        private static readonly Dictionary<NpcInstance, int> hitSnap = new Dictionary<NpcInstance, int>();
        /// <summary>
        /// KillPost empties this set once it holds more than 200 enemies, before adding the next
        /// one.
        /// </summary>
        private static readonly HashSet<NpcInstance> downPlayed = new HashSet<NpcInstance>();
        /// <summary>
        /// Read only by ExecPost, to choose the quiet swing sound when no snapshotted enemy lost
        /// health.
        /// </summary>
        private static bool hitIsAttack;
        /// <summary>
        /// Shared throttle counter for hit and swing log lines; both sounds advance it.
        /// </summary>
        private static int hitLogs;

        // Something was hit. Of all the enemies snapshotted before the action,
        // the one whose health dropped the most is the one that was struck.
        public static void ExecPost(ActorInstance actor, Spell.ExecuteResults __result)
        {
            try
            {
                // An early return leaves the snapshot uncleared, so with hit sounds off the same
                // snapshot is still there at the next call.
                if (hitSnap.Count == 0 || !Sfx.hitOn || actor == null) return;
                NpcInstance target = null;
                int drop = 0;
                // Keeps the largest positive HP drop; ties keep the first enemy found, and a heal
                // or an unchanged HP never selects. Example: snapshot {A:30, B:20}, now A 30 and B
                // 12, gives drops 0 and 8, so B is the target with drop 8.
                foreach (var kv in hitSnap)
                {
                    int d = kv.Value - kv.Key.hp;
                    if (d > drop) { drop = d; target = kv.Key; }
                }
                // Cleared after every evaluated action, so the next action is compared against a
                // fresh snapshot.
                hitSnap.Clear();
                if (target != null)
                {
                    Sfx.Play("hit", Sfx.hitVol, PanFor(actor, target), 1f);
                    // The test uses the old value, so events 1 to 12 are logged, and after that
                    // only events whose new count is a multiple of 25 (the 25th, 50th and so on).
                    if (hitLogs++ < 12 || hitLogs % 25 == 0)
                        Log("SFX hit #" + hitLogs + " " + target.GetCombatName() + " -" + drop + " (" + __result + ")");
                }
                else if (hitIsAttack)
                {
                    // A real attack that struck nothing. Quiet, not directional.
                    Sfx.Play("swing", Sfx.hitVol * 0.6f, 0f, 1f);
                    if (hitLogs++ < 12 || hitLogs % 25 == 0)
                        Log("SFX swing (no damage) #" + hitLogs + " (" + __result + ")");
                }
            }
            catch { }
        }

        // One enemy going down, sounded once per enemy.
        public static void KillPost(ActorInstance actor)
        {
            try
            {
                NpcInstance n = actor as NpcInstance;
                // Only NPC enemies count, and only once their HP has reached zero or below.
                if (n == null || !Sfx.hitOn || n.hp > 0) return;
                if (downPlayed.Contains(n)) return;
                // Once the set holds more than 200 entries it is emptied, and the current enemy is
                // then added as its first entry.
                if (downPlayed.Count > 200) downPlayed.Clear();
                downPlayed.Add(n);
                // The sound is panned relative to the player character; with no dungeon it plays
                // centred at pan 0.
                CharacterInstance pc = gm.dungeon == null ? null : gm.dungeon.GetPlayerCharacter();
                Sfx.Play("enemy_down", Sfx.hitVol, pc == null ? 0f : PanFor(pc, n), 1f);
                Log("SFX enemy down " + n.GetCombatName());
            }
            catch { }
        }

        // ----- Movement axes -----
        // Runs after the real read of the two move axes. While a menu blocks,
        // movement is zeroed; otherwise a test value, the auto walk or the
        // other walker may replace what the game reads.
        public static void AxisPost(object[] __args, ref float __result)
        {
            try
            {
                // The first patched argument is the action name; anything else leaves the game's
                // value untouched.
                string act = __args != null && __args.Length > 0 ? __args[0] as string : null;
                if (act == null) return;
                bool h = act == "Move Horizontal"; bool v = act == "Move Vertical";
                if (!h && !v) return;
                // Logged before any override, so the log shows what the player actually pressed.
                LogAxis(h, __result);   // the real one, before anything replaces it
                // Priority: a blocking menu zeroes movement, then a timed test value, then the
                // auto walk, then cwalk; if none applies, the game's own value stands.
                if (SetBlocking) { __result = 0f; return; }
                else if (testAxisUntil > Time.realtimeSinceStartup) __result = v ? testV : testH;
                else if (virtActive && walk != null) { WalkSteer(); __result = v ? virtV : virtH; }
                else if (cwalk != null) __result = v ? cwV : cwH;
                // Records the value the game will see; the blocking branch returns first, so curH
                // and curV keep their last value while a menu blocks.
                if (h) curH = __result; else curV = __result;
            }
            catch (Exception e) { LogOnce("AxisPost", e.ToString()); }
        }

        static void LogAxis(bool horiz, float v)
        {
            float prev = horiz ? lastAxisH : lastAxisV;
            // Values are bucketed to -1, 0 or 1 at a 0.35 threshold. Example: previous 0.10
            // (bucket 0) and now 0.80 (bucket 1) is a crossing and gets logged.
            int sign = v > 0.35f ? 1 : (v < -0.35f ? -1 : 0);
            int psign = prev > 0.35f ? 1 : (prev < -0.35f ? -1 : 0);
            // The last value is stored before the rate checks, so a crossing dropped by the cap or
            // the 50 ms gap is not logged later.
            if (horiz) lastAxisH = v; else lastAxisV = v;
            if (sign == psign) return;            // only engage/disengage crossings
            float now = Time.realtimeSinceStartup;
            // Caps axis logging at about 400 lines and at most one line per 50 ms.
            if (axisLogCount > 400 || now - axisLogT < 0.05f) return;
            axisLogT = now; axisLogCount++;
            Log("INPUT axis " + (horiz ? "horizontal" : "vertical") + " (real) "
                + prev.ToString("0.00") + " -> " + v.ToString("0.00"));
        }

        // tile -> pixel position of the tile
        static Vector2 TilePix(Vector2Int t) { return Util.ToPixelPos(CombatTile(t.x, t.y)); }

        // ----- Auto walk -----
        static void WalkSteer()
        {
            var w = walk;
            if (w == null || gm == null) { virtH = virtV = 0f; return; }
            // The overworld moves in whole tiles, so the avatar's world tile is compared with the
            // next path tile.
            if (w.world)
            {
                int wx = gm.gameData.currentWorldMapTileX, wy = gm.gameData.currentWorldMapTileY;
                virtH = virtV = 0f;
                if (w.bumping) { virtH = w.bump.x; virtV = w.bump.y; return; }
                // A finished path leaves both axes at zero, so the avatar stops while WalkTick
                // decides on arrival.
                if (w.idx >= w.path.Count) return;
                Vector2Int b = w.path[w.idx];
                // Horizontal wins over vertical, and the vertical axis is inverted: at (5,5) with
                // next tile (5,6), virtV becomes -1.
                if (b.x > wx) virtH = 1f; else if (b.x < wx) virtH = -1f;
                else if (b.y > wy) virtV = -1f; else if (b.y < wy) virtV = 1f;
                return;
            }
            if (gm.dungeon == null) { virtH = virtV = 0f; return; }
            CharacterInstance pc = gm.dungeon.GetPlayerCharacter();
            if (w.bumping) { virtH = w.bump.x; virtV = w.bump.y; return; }
            if (w.idx >= w.path.Count) { virtH = virtV = 0f; return; }
            // Dungeon movement is continuous, so the player's pixel position is steered toward the
            // centre pixel of the next tile.
            Vector2 n = TilePix(w.path[w.idx]);
            float dx = n.x - pc.pos.x, dy = n.y - pc.pos.y;
            // Each axis pushes fully once it is more than 1.5 pixels off, so diagonal steering is
            // possible. Example: dx 10 and dy -1 give virtH 1 and virtV 0.
            virtH = Mathf.Abs(dx) > 1.5f ? Mathf.Sign(dx) : 0f;
            virtV = Mathf.Abs(dy) > 1.5f ? Mathf.Sign(dy) : 0f;
        }

        void NavWalk()
        {
            try
            {
                // The same key toggles: pressing it during a walk stops the walk.
                if (walk != null) { StopWalk("Stopped", true); return; }   // same key stops
                if (!NavGate()) return;
                // Without the axis patch there is no way to drive movement.
                if (!axisPatched) { Speak("Auto walk is not available", true, "nav"); return; }
                if (!NavSelectedOrNearest()) return;
                int pc, pr; Direction pf;
                PlayerTile(out pc, out pr, out pf);
                Ent t = navList[navIdx];
                int gx, gy;
                NearestTile(t, pc, pr, out gx, out gy);
                if (gx == pc && gy == pr) { Speak("You are already at " + t.label, true, "nav"); return; }
                // Not while a script runs or outside the normal walking mode.
                if (gm.dungeon != null && (gm.dungeon.currentScript != null || gm.dungeon.mode != DungeonInstance.DungeonModes.Walk)) { Speak("Not now", true, "nav"); return; }
                if (gm.worldMap != null && gm.worldMap.mode != WorldMapInstance.WorldMapModes.Walk) { Speak("Not now", true, "nav"); return; }
                // PathTo's list is treated as starting on the player's tile, which is why the walk
                // begins at index 1 and speaks Count - 1 tiles.
                List<Vector2Int> path = PathTo(t, pc, pr);
                if (path == null || path.Count < 2) { Speak("No walkable route to " + t.label, true, "nav"); return; }
                var w = new Walk();
                w.path = path; w.idx = 1; w.target = t; w.label = t.label; w.solid = t.solid;
                w.world = gm.worldMap != null;
                w.mapRef = gm.dungeon != null ? (object)gm.dungeon : gm.worldMap;
                // For a solid target, the last tile is dropped so the walk ends beside it.
                // Example: a two-tile path (start plus target) drops to one tile, so "You are next
                // to" is spoken instead.
                if (t.solid) w.path.RemoveAt(w.path.Count - 1);   // stand beside, not on
                if (w.path.Count < 2) { Speak("You are next to " + t.label, true, "nav"); return; }
                // startT feeds the 150 second limit, and lastMoveT the stall detection in
                // WalkTick.
                w.startT = w.lastMoveT = Time.realtimeSinceStartup;
                if (gm.dungeon != null) w.lastPos = gm.dungeon.GetPlayerCharacter().pos;
                // Keys already down when the walk starts, such as the one that started it, are
                // ignored until released, so they do not stop it at once.
                for (int k = 8; k < 224; k++) if (Down(k)) w.ignoreKeys.Add(k);
                // Setting walk and virtActive hands movement to AxisPost from its next axis read.
                walk = w;
                virtActive = true;
                Log("WALK start to " + t.label + " path " + path.Count + " tiles");
                Speak("Walking to " + t.label + ", " + (path.Count - 1) + " tiles. Press any key to stop.", true, "nav");
            }
            catch (Exception e) { LogOnce("NavWalk", e.ToString()); StopWalk("Walk failed", true); }
        }

        void StopWalk(string why, bool speak)
        {
            // Safe to call when no walk exists, so every stop path can call it without checks.
            if (walk == null) return;
            Log("WALK stop: " + why);
            // Clearing virtActive and the virtual axes returns the move axes to the game's own
            // values.
            walk = null; virtActive = false; virtH = virtV = 0f;
            if (speak) Speak(why, true, "nav");
        }

        // Shift, Ctrl, Alt, their left/right variants, Windows keys and the lock keys
        static bool IsModifierVk(int vk)
        {
            return vk >= 16 && vk <= 18 || vk >= 160 && vk <= 165 || vk == 91 || vk == 92 || vk == 20 || vk == 144 || vk == 145;
        }

        /// <summary>
        /// Runs each frame during a walk and checks every stop condition before advancing along the
        /// path.
        /// </summary>
        void WalkTick()
        {
            var w = walk;
            if (w == null) return;
            float now = Time.realtimeSinceStartup;
            if (gm == null || gm.gameData == null) { StopWalk("Stopped", false); return; }
            object map = gm.dungeon != null ? (object)gm.dungeon : gm.worldMap;
            // mapRef is compared by reference, so any new dungeon or world map instance, for
            // example after a door, ends the walk silently.
            if (map != w.mapRef) { StopWalk("Stopped, new area", false); return; }   // walked into a door meanwhile
            if (TopMenu() != null) { StopWalk("Stopped, menu", true); return; }
            for (int k = 8; k < 224; k++)
            {
                if (IsModifierVk(k) || k <= 6) continue;
                bool d = Down(k);
                // A released key leaves the ignore set, so a key held at the start stops the walk
                // only once it is pressed again.
                if (!d) { w.ignoreKeys.Remove(k); continue; }
                if (!w.ignoreKeys.Contains(k)) { StopWalk("Stopped", true); return; }   // any key
            }
            // A walk lasting more than 150 seconds is given up.
            if (now - w.startT > 150f) { StopWalk("Stopped, taking too long", true); return; }
            // overworld: discrete tiles, advance when the avatar's tile is on the list
            if (w.world)
            {
                if (gm.worldMap.mode != WorldMapInstance.WorldMapModes.Walk) { StopWalk("Stopped", true); return; }
                int wx = gm.gameData.currentWorldMapTileX, wy = gm.gameData.currentWorldMapTileY;
                // The whole rest of the path is searched, so a skipped tile still advances the
                // index, and it never moves backwards. Example: idx 3 with the avatar on path[5]
                // sets idx to 6.
                for (int i = w.idx; i < w.path.Count; i++)
                    if (w.path[i].x == wx && w.path[i].y == wy) { w.idx = i + 1; w.lastMoveT = now; }
                // During a bump, the avatar keeps pressing toward the target until bumpUntil, then
                // arrival is announced.
                if (w.bumping)
                {
                    if (now > w.bumpUntil) { w.bumping = false; ArriveWalk(w); }
                    return;
                }
                if (w.idx >= w.path.Count)
                {
                    if (w.solid && w.target != null)
                    {
                        int tx, ty;
                        NearestTile(w.target, wx, wy, out tx, out ty);
                        int sx = System.Math.Sign(tx - wx), sy = System.Math.Sign(ty - wy);
                        // A diagonal step keeps only the horizontal part, and the vertical sign is
                        // inverted as in WalkSteer.
                        if (sx != 0 && sy != 0) sy = 0;
                        w.bump = new Vector2(sx, -sy);   // screen-down key
                        w.bumping = true; w.bumpUntil = now + 0.35f;
                        return;
                    }
                    ArriveWalk(w);
                    return;
                }
                // With no tile progress for 2.5 seconds a new route is tried; once Repath refuses,
                // the walk stops as blocked.
                if (now - w.lastMoveT > 2.5f && !Repath(w, wx, wy)) StopWalk("Stopped, blocked", true);
                return;
            }
            var dg = gm.dungeon;
            // A script starting ends the walk; for a target in the exits category the stop is
            // silent.
            if (dg.currentScript != null) { StopWalk("Stopped", w.target == null || w.target.cat != "exits"); return; }
            if (dg.mode != DungeonInstance.DungeonModes.Walk) { StopWalk(dg.mode == DungeonInstance.DungeonModes.Combat ? "Stopped, combat" : "Stopped", true); return; }
            var pc = dg.GetPlayerCharacter();
            if (w.bumping)
            {
                if (now > w.bumpUntil) { w.bumping = false; ArriveWalk(w); }
                return;
            }
            int pcol = TileCol(pc.pos.x), prow = TileRow(pc.pos.y);
            for (int i = w.idx; i < w.path.Count; i++)   // leg to leg, never backwards
                if (w.path[i].x == pcol && w.path[i].y == prow) w.idx = i + 1;
            // Arrival means the path is used up, or the player is on the last leg and within 3
            // pixels of its tile centre.
            if (w.idx >= w.path.Count || (w.idx == w.path.Count - 1 && Vector2.Distance(TilePix(w.path[w.idx]), pc.pos) < 3f))
            {
                if (w.solid && w.target != null)   // step toward it
                {
                    int tx, ty;
                    NearestTile(w.target, pcol, prow, out tx, out ty);
                    int sx = Math.Sign(tx - pcol), sy = Math.Sign(ty - prow);
                    if (sx != 0 && sy != 0)
                    {
                        // A diagonal offset keeps the larger axis, and ties go horizontal.
                        // Example: offsets 2 and -1 keep sx 1 and drop sy, so the bump is (1, 0).
                        if (Math.Abs(tx - pcol) >= Math.Abs(ty - prow)) sy = 0; else sx = 0;
                    }
                    // Vertical is inverted; the zero check keeps a zero step from becoming -0.
                    w.bump = new Vector2(sx, sy == 0 ? 0f : -sy);
                    w.bumping = true;
                    w.bumpUntil = now + 0.2f;
                    return;
                }
                ArriveWalk(w);
                return;
            }
            // Moving more than 0.4 pixels since the last check resets the stall clock; 1.2 seconds
            // without that triggers a repath.
            if ((pc.pos - w.lastPos).magnitude > 0.4f) { w.lastPos = pc.pos; w.lastMoveT = now; }
            else if (now - w.lastMoveT > 1.2f && !Repath(w, pcol, prow)) StopWalk("Stopped, blocked", true);
        }

        // up to two new routes from where you are when walking stalls
        bool Repath(Walk w, int pc, int pr)
        {
            // The repath counter is never reset within a walk, so at most two new routes are tried
            // over the whole walk.
            if (w.repaths >= 2 || w.target == null) return false;
            w.repaths++;
            List<Vector2Int> path = PathTo(w.target, pc, pr);
            if (path == null || path.Count < 2) return false;
            // Same solid-target trimming as in NavWalk, so the new route also ends beside the
            // target.
            if (w.solid) path.RemoveAt(path.Count - 1);
            if (path.Count < 2) return false;
            w.path = path; w.idx = 1;
            w.lastMoveT = Time.realtimeSinceStartup;
            // Resets the stall baseline so the new route gets a full stall period.
            if (gm.dungeon != null) w.lastPos = gm.dungeon.GetPlayerCharacter().pos;
            Log("WALK repath " + w.repaths);
            return true;
        }

        void ArriveWalk(Walk w)
        {
            // The label, solidity and facing are read first, and the stop itself is silent, so
            // only the arrival sentence is spoken.
            string label = w.label;
            bool solid = w.solid;
            // None stands for no required facing, and then no Confirm hint is added.
            Direction f = w.target == null ? Direction.None : w.target.face;
            StopWalk("Arrived", false);
            Speak((solid ? "Next to " + label : "Arrived at " + label)
                + (f == Direction.None ? string.Empty : ". Face " + DirName(f) + " and press Confirm."), true, "nav");
        }

        // The name the game shows for a level path, read from the displayName
        // attribute near the start of its resource and cached. Falls back to the
        // last part of the path.
        string LevelName(string path)
        {
            string name;
            // Fallback names are cached too, so a level file is loaded at most once per path.
            if (levelNames.TryGetValue(path, out name)) return name;
            name = null;
            try
            {
                var ta = Resources.Load<TextAsset>("Levels/" + path);
                if (ta != null)
                {
                    // Only the first 600 characters are searched for the attribute.
                    int n = Math.Min(ta.text.Length, 600);   // displayName is in the first element
                    var m = System.Text.RegularExpressions.Regex.Match(ta.text.Substring(0, n), "displayName=\"([^\"]*)\"");
                    if (m.Success) name = m.Groups[1].Value;
                }
            }
            catch (Exception e) { LogOnce("LevelName", e.Message); }
            // Falls back to the text after the last slash, for example "a/b" becomes "b", or the
            // whole path if it has no slash.
            if (name == null) { int k = path.LastIndexOf('/'); name = k < 0 ? path : path.Substring(k + 1); }
            levelNames[path] = name;
            return name;
        }

        // The event behind a spot: walk the script for commands that leave the
        // level, open a shop or bank, or a bed, remembering the branches taken
        // to reach an exit. The walk is depth-capped.
        void Classify(Script s, HsInfo info, int depth, List<KeyValuePair<IfCommand, bool>> path)
        {
            // Recursion stops below depth 6, so deeper nested commands are not classified.
            if (s == null || depth > 6) return;
            foreach (Command c in s.commands)
            {
                if (c is StartDungeonCommand)
                {
                    // Only the first exit found is kept; the branch path is copied because the
                    // shared list is changed as the recursion unwinds.
                    if (info.exitLabel == null) { info.exitKind = "D"; info.exitTo = ((StartDungeonCommand)c).path; info.exitLabel = "Exit to " + LevelName(((StartDungeonCommand)c).path); info.exitPath = new List<KeyValuePair<IfCommand, bool>>(path); }
                }
                else if (c is StartWorldMapCommand)
                {
                    if (info.exitLabel == null) { info.exitKind = "W"; info.exitTo = ((StartWorldMapCommand)c).path; info.exitLabel = "Exit to " + LevelName(((StartWorldMapCommand)c).path); info.exitPath = new List<KeyValuePair<IfCommand, bool>>(path); }
                }
                else if (c is ShopCommand) { info.kind = "Shop"; }
                else if (c is BankCommand) { if (info.kind == null) info.kind = "Bank"; }
                else if (c is GoToInnCommand) { info.bed = true; }
                else if (c is IfCommand)
                {
                    var ic = (IfCommand)c;
                    // Each branch is pushed before descending and popped after, so an exit's path
                    // lists exactly the If outcomes needed to reach it.
                    path.Add(new KeyValuePair<IfCommand, bool>(ic, true)); Classify(ic.thenBlock, info, depth + 1, path); path.RemoveAt(path.Count - 1);
                    path.Add(new KeyValuePair<IfCommand, bool>(ic, false)); Classify(ic.elseBlock, info, depth + 1, path); path.RemoveAt(path.Count - 1);
                }
                else if (c is QueryCommand)
                {
                    // Query answers are followed without being recorded in the path, so they never
                    // make an exit count as locked.
                    Classify(((QueryCommand)c).onYes, info, depth + 1, path);
                    Classify(((QueryCommand)c).onNo, info, depth + 1, path);
                }
                else if (c is SimultaneousCommand)
                {
                    foreach (Script sub in ((SimultaneousCommand)c).scripts) Classify(sub, info, depth + 1, path);
                }
            }
        }

        void FinishClassify(HsInfo info)
        {
            // A bed overrides any exit found in the same script, so such a spot is listed as an
            // interactable bed.
            if (info.bed)
            {
                info.exitLabel = null;
                info.exitPath = null;
                info.kind = "Bed. Sleep to restore HP, you stay in this room";
            }
        }

        string FirstMessage(Script s, int depth)
        {
            // Searches at most four levels deep and takes the first non-empty cleaned message,
            // trying each If's then branch before its else branch.
            if (s == null || depth > 4) return null;
            foreach (Command c in s.commands)
            {
                if (c is MessageCommand) { string t = Clean(((MessageCommand)c).text); if (t.Length > 0) return t; }
                else if (c is IfCommand)
                {
                    string r = FirstMessage(((IfCommand)c).thenBlock, depth + 1);
                    if (r == null) r = FirstMessage(((IfCommand)c).elseBlock, depth + 1);
                    if (r != null) return r;
                }
            }
            return null;
        }

        // The game's own words for a blocked path: the condition's type and,
        // when it has one, its name field.
        string DescribeCondition(Condition c)
        {
            try
            {
                string name = null;
                // Reads a public field called name, if the condition type has one.
                FieldInfo f = c.GetType().GetField("name");
                if (f != null) name = f.GetValue(c) as string;
                // Example: a type named FooCondition with name "x" gives "Foo x".
                string type = c.GetType().Name.Replace("Condition", string.Empty);
                return name == null ? type : type + " " + name;
            }
            catch { return "a story condition"; }
        }

        string LockedReason(HsInfo info)
        {
            // With no recorded branches, the exit is never reported as locked.
            if (info.exitPath == null || info.exitPath.Count == 0) return null;
            try
            {
                foreach (var step in info.exitPath)
                {
                    bool ok = true;
                    Condition failed = null;
                    // All conditions must pass for the branch to be true; the first failing one is
                    // kept for the explanation.
                    foreach (Condition cond in step.Key.conditions)
                    {
                        if (!cond.Check(gm.dungeon)) { ok = false; failed = cond; break; }
                    }
                    // A branch whose current outcome matches the one the exit needs is fine; the
                    // first mismatch explains the lock.
                    if (ok == step.Value) continue;
                    // The message comes from the branch that will run instead, which is the one
                    // the player would see on Confirm.
                    string says = FirstMessage(step.Value ? step.Key.elseBlock : step.Key.thenBlock, 0);
                    if (says != null) return "closed for now. Pressing Confirm says: " + says;
                    return "closed for now, needs a story step (" + (failed == null ? "condition" : DescribeCondition(failed)) + ")";
                }
            }
            catch (Exception e) { LogOnce("LockedReason", e.Message); }
            // Null means every required branch currently holds, so the exit is listed as open.
            return null;
        }

        // Enemies, scripted people, chests, exits and interactive spots of the current dungeon room.
        void ScanDungeon(List<Ent> list)
        {
            DungeonInstance dg = gm.dungeon;
            foreach (NpcInstance n in dg.npcInstances)
            {
                if (n == null || n.def == null) continue;
                // Only enemies and NPCs with a map script are listed; others are skipped.
                bool enemy = n.def.category == NpcLibrary.NpcCategory.Enemy;
                bool scripted = n.mapDef != null && n.mapDef.script != null;
                if (!enemy && !scripted) continue;
                string label = (enemy ? "Enemy " : string.Empty) + n.def.name + (n.mapDef != null && n.mapDef.exclamation ? ", marked" : string.Empty);
                int col = TileCol(n.pos.x), row = TileRow(n.pos.y);
                AddEnt(list, enemy ? "enemies" : "people", label, true, col, row, col, row);
            }
            foreach (DungeonInstance.ChestInstance ch in dg.chestInstances)
            {
                if (ch == null || ch.mapDef == null) continue;
                // Chest rows use the map's tileY negated.
                int col = ch.mapDef.tileX, row = -ch.mapDef.tileY;
                bool open = false;
                // A chest whose open state cannot be read is listed as unopened.
                try { open = dg.IsChestOpen(ch); } catch { }
                AddEnt(list, "chests", open ? "Chest, opened" : "Chest, unopened", true, col, row, col, row);
            }
            foreach (DungeonMap.Hotspot hs in dg.map.hotspots)
            {
                HsInfo info = GetInfo(hs);
                string label = null;
                string cat = null;
                if (info.exitLabel != null)
                {
                    label = info.exitLabel + VisitedMark(info.exitKind, info.exitTo);
                    cat = "exits";
                    string locked = LockedReason(info);
                    if (locked != null) label = label + ", " + locked;
                    // Logged once per hotspot rectangle, since the rectangle is part of the log
                    // key.
                    LogOnce("EXIT" + hs.rect, "EXIT " + label + " rect " + hs.rect);
                }
                else if (hs.confirmRequired)
                {
                    try { label = SpotLabel(hs, info); }
                    catch (Exception e)
                    {
                        LogOnce("SpotLabel", e.ToString());
                        // If SpotLabel throws, the classified kind or a generic label is used
                        // instead.
                        label = info.kind == null ? "Interactive spot" : info.kind;
                    }
                    cat = "interactables";
                }
                // Hotspots that are neither exits nor need Confirm are not listed.
                if (label == null) continue;
                // The 1 subtracted from the max edges keeps the boundary, which belongs to the
                // next tile, from adding an extra column or row.
                int c0 = TileCol(hs.rect.xMin), c1 = TileCol(hs.rect.xMax - 1);
                int r0 = TileRow(hs.rect.yMax - 1), r1 = TileRow(hs.rect.yMin);
                AddEnt(list, cat, label, false, c0, r0, c1, r1);
                // The required facing goes onto the entry just added; ArriveWalk turns it into the
                // "Face ... and press Confirm" hint.
                if (hs.confirmRequired && hs.directionRequired != Direction.None)
                    list[list.Count - 1].face = hs.directionRequired;
            }
        }

        // Locations, people, mounts and the map edge exit of the current overworld map.
        void ScanWorld(List<Ent> list)
        {
            WorldMapInstance wm = gm.worldMap;
            // Visibility is checked through reflection; if the method is not found, every location
            // counts as shown.
            MethodInfo isVisible = AccessTools.Method(typeof(WorldMapInstance), "IsLocationVisible");
            foreach (WorldMap.Location loc in wm.def.locations)
            {
                if (loc.secret || loc.isMonster) continue;
                bool shown = true;
                // A failing visibility call leaves the location shown.
                try { if (isVisible != null) shown = (bool)isVisible.Invoke(wm, new object[] { loc }); } catch { }
                // Doors are listed even when the visibility check says hidden.
                if (!shown && !loc.isDoor) continue;
                string mark = !string.IsNullOrEmpty(loc.dungeonPath) ? VisitedMark("D", loc.dungeonPath)
                    : (!string.IsNullOrEmpty(loc.worldMapPath) ? VisitedMark("W", loc.worldMapPath) : string.Empty);
                AddEnt(list, "exits", (loc.isDoor ? "Door to " : string.Empty) + loc.name + mark, true, loc.tileX, loc.tileY, loc.tileX, loc.tileY);
            }
            foreach (WorldMapInstance.NpcInstance n in wm.npcInstances)
            {
                if (n.messageBlocks == null || n.messageBlocks.Count == 0) continue;
                // Only overworld NPCs with message blocks are listed.
                AddEnt(list, "people", "Person", true, n.tile.x, n.tile.y, n.tile.x, n.tile.y);
            }
            GameData gd = gm.gameData;
            if (gd.triceratopsMap == wm.path)
                AddEnt(list, "interactables", "Triceratops", false, gd.triceratopsTileX, gd.triceratopsTileY, gd.triceratopsTileX, gd.triceratopsTileY);
            if (gd.condorMap == wm.path)
                AddEnt(list, "interactables", "Condor", false, gd.condorTileX, gd.condorTileY, gd.condorTileX, gd.condorTileY);
            if (wm.def.exitMap != null)
            {
                // the nearest point on the map's edge
                int x = gd.currentWorldMapTileX, y = gd.currentWorldMapTileY;
                int right = wm.def.sizeXTiles - 1 - x, bottom = wm.def.sizeYTiles - 1 - y;
                // Picks whichever edge pair, left/right or top/bottom, is closer, and ties go to
                // top/bottom. Example: a 20x10 map at (3,6) gives right 16 and bottom 3; 3 < 3 is
                // false, so the exit is (3,9).
                bool toSide = Math.Min(x, right) < Math.Min(y, bottom);
                int ex = toSide ? (x >= right ? wm.def.sizeXTiles - 1 : 0) : x;
                int ey = toSide ? y : (y >= bottom ? wm.def.sizeYTiles - 1 : 0);
                AddEnt(list, "exits", "Exit to world map at the edge", false, ex, ey, ex, ey);
            }
        }

        /// <summary>
        /// Clears everything already spoken or pending, so text still on screen is spoken again on
        /// the next scans.
        /// </summary>
        void ResetFallback() { spokenText.Clear(); candText.Clear(); candTime.Clear(); }

        void Fallback()
        {
            MenuModel m = TopMenu();
            // Runs when forced, or when the top menu's type has no dedicated description.
            bool watcher = watcherForced || (m != null && !describedMenus.Contains(m.GetType().Name));
            // After more than five scan errors the watcher stays off.
            if (!watcher || scanErrors > 5) return;
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer > 0f) return;
            // Scans about every 0.15 seconds of unscaled time, so it keeps running while game time
            // is paused or slowed.
            scanTimer = 0.15f;
            try
            {
                float now = Time.realtimeSinceStartup;
                // One count spans both text kinds, so the per-scan speech cap covers them
                // together.
                int spoke = 0;
                var texts = FindObjectsOfType<Text>();
                for (int i = 0; i < texts.Length; i++)
                {
                    Text t = texts[i];
                    if (t == null || !t.isActiveAndEnabled) continue;
                    if (!Visible(t, t.name)) continue;
                    spoke += Consider(t.GetInstanceID(), t.text, now, spoke, t.name);
                }
                var tmpTexts = FindObjectsOfType<TMPro.TMP_Text>();
                for (int i = 0; i < tmpTexts.Length; i++)
                {
                    TMPro.TMP_Text t = tmpTexts[i];
                    if (t == null || !t.isActiveAndEnabled) continue;
                    if (!Visible(t, t.name)) continue;
                    spoke += Consider(t.GetInstanceID(), t.text, now, spoke, t.name);
                }
            }
            catch (Exception e) { scanErrors++; LogOnce("Fallback", e.ToString()); }
        }

        // A label counts only if it is actually drawn: its canvas is on, it is
        // not culled, it and everything above it have alpha, and its rect has size.
        bool Visible(Graphic g, string name)
        {
            try
            {
                Canvas canvas = g.canvas;
                if (canvas == null || !canvas.enabled) return false;
                CanvasRenderer cr = g.canvasRenderer;
                if (cr.cull) return false;
                // Inherited alpha covers fading parent groups; the label's own colour alpha is
                // checked separately.
                if (cr.GetInheritedAlpha() <= 0.01f || g.color.a <= 0.01f) return false;
                Rect r = g.rectTransform.rect;
                return r.width > 0.5f && r.height > 0.5f;
            }
            catch (Exception e) { LogOnce("Visible", e.Message); return true; }
        }

        // Speak once the text has stayed the same for a beat. Values that tick
        // while something plays out are read only after they stop changing;
        // mid-change readings are dropped, not spoken.
        int Consider(int id, string text, float now, int spokeSoFar, string name)
        {
            string c = Clean(text);
            string prev;
            // Text already spoken unchanged drops any pending candidate for that label.
            if (spokenText.TryGetValue(id, out prev) && prev == c) { candText.Remove(id); return 0; }
            string cand;
            if (!candText.TryGetValue(id, out cand) || cand != c)
            {
                // A new or changed text restarts its stability timer. Example: a countdown
                // changing every scan never reaches 0.35 seconds and is never spoken.
                candText[id] = c; candTime[id] = now;   // still ticking: wait
                return 0;
            }
            if (now - candTime[id] < 0.35f) return 0;   // not settled yet
            spokenText[id] = c; candText.Remove(id);
            // The spoken cache is emptied past 3000 labels, after which those texts can be spoken
            // again.
            if (spokenText.Count > 3000) spokenText.Clear();
            // Single-character text is recorded as spoken but never voiced.
            if (c.Length < 2) return 0;
            bool numeric = true;
            // Texts made only of digits and a few number symbols, like "120/300" or "45%", count
            // as numeric and are skipped.
            foreach (char ch in c) if (!char.IsDigit(ch) && ch != '/' && ch != ',' && ch != '.' && ch != ' ' && ch != '%' && ch != ':' && ch != '-' && ch != 'G' && ch != 'x') { numeric = false; break; }
            if (numeric) return 0;
            // At most four texts are spoken per scan; any more are only logged.
            if (spokeSoFar >= 4) { Log("watch (not spoken, cap) " + name + ": " + c); return 0; }
            Log("watch " + name + " stable: " + c);
            // Only the first text of a scan passes true as Speak's second argument; the key
            // includes the label name.
            Speak(c, spokeSoFar == 0, "text:" + name);
            return 1;
        }

        void DiagTick()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                if (gm != null)
                {
                    int joyNow = ReInput.controllers.joystickCount;
                    // Controllers are logged on the first tick and again whenever the joystick
                    // count changes.
                    if (!joyLogged || joyNow != lastJoyCount)
                    {
                        joyLogged = true; lastJoyCount = joyNow;
                        LogControllers();
                    }
                    KeyLog();
                    // Bindings are checked once, as soon as a player object exists.
                    if (!bindingsChecked && gm.player != null)
                    {
                        bindingsChecked = true;
                        EnsureBindings();
                    }
                }
                if (now - joyT > 0.5f) { joyT = now; JoyNoise(); }
                DungeonInstance d = gm == null ? null : gm.dungeon;
                // Busy means a script is running or the screen is faded.
                bool busy = d != null && (d.currentScript != null || gm.fader.IsFaded());
                // Leaving the dungeon resets the busy timer without announcing anything.
                if (d == null) busySince = -1f;
                else if (busy)
                {
                    if (busySince < 0f) busySince = now;
                    // A busy stretch counts as long after more than 6 seconds.
                    busyWasLong = now - busySince > 6f;
                }
                else
                {
                    // Only the end of a long busy stretch is announced, and never in safe mode.
                    if (busySince >= 0f && busyWasLong && !safeMode)
                        Speak("You can move now", false, "ready");
                    busySince = -1f; busyWasLong = false;
                }
                int pcol, prow; Direction pface;
                if (PlayerTile(out pcol, out prow, out pface))
                {
                    // Logs movement only when the tile changes, not every frame.
                    if (pcol != lastLogC || prow != lastLogR)
                    {
                        lastLogC = pcol; lastLogR = prow;
                        Log("MOVE tile x " + pcol + " y " + prow + " facing " + pface);
                    }
                }
            }
            catch (Exception e) { LogOnce("DiagTick", e.ToString()); }
        }
    }
}
