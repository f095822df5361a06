/*
 * Turns game events into speech and sound cues, and carries out the player's answer to an update
 * offer. The tick methods compare the current state with values kept in static fields from the
 * previous call, so each first records a baseline and reacts only to changes. Harmony hooks feed
 * collisions into bump handling: the dungeon postfix probes just past the player's collider, the
 * world-map prefix/postfix pair compares the tile before and after a move, and both end in
 * RegisterBump, which throttles sound and speech. A menu prefix diverts menu keys while the update
 * question is open, and hotspot classification is cached per hotspot.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Acts on the yes/no answer to the pending offer in updOffer. A yes copies the updater
        /// into a temp folder, overwriting any earlier copy, and starts that copy instead of the
        /// file in the mod folder. Only a positive process id from Spawn counts as started; any
        /// other result takes the same path as a decline, apart from the spoken text.
        /// </summary>
        private void UpdPick(bool yes)
        {
            // Set first so that every branch below, whether declined, started or failed, gets the
            // same 0.4 s window.
            updBlockUntil = Time.realtimeSinceStartup + 0.4f;
            if (!yes)
            {
                // Phase 9 is also the result when the updater fails to start, so later code cannot
                // tell a decline from a failed launch by phase alone.
                updPhase = 9;
                Log("UPDATE declined (" + updOffer["version"] + ")");
                Speak("No. Update skipped. I will ask again next time you start the game.", true, "update");
                return;
            }
            Log("UPDATE accepted " + updOffer["version"]);
            int pid = 0;
            try
            {
                string tempDir = UpdPath("Update Temp");
                Directory.CreateDirectory(tempDir);
                string updaterCopy = Path.Combine(tempDir, "a11y_updater_run.exe");
                File.Copy(UpdPath("a11y_updater.exe"), updaterCopy, true);
                string changes; updOffer.TryGetValue("changelog", out changes);
                // The game folder is the parent of Application.dataPath. Every value taken from
                // the offer goes through QuoteArg, and --changelog is added only when the offer
                // has a non-empty changelog. The current process id goes in --pid.
                string args = "--game \"" + Path.GetDirectoryName(Application.dataPath) + "\" --ini \"" + UpdPath("update.ini") +
                    "\" --moddir \"BepInEx\\plugins\\GeoMythicaAccess\" --version " + QuoteArg(updOffer["version"]) +
                    " --download " + QuoteArg(updOffer["download"]) + " --sha256 " + QuoteArg(updOffer["sha256"]) +
                    ((!string.IsNullOrEmpty(changes)) ? " --changelog " + QuoteArg(changes) : "") +
                    " --pid " + System.Diagnostics.Process.GetCurrentProcess().Id + " --wait-exe \"Geo Mythica.exe\"";
                //  Grant the updater foreground permission BEFORE it starts
                AllowSetForegroundWindow(-1);
                // The first flag asks Spawn to report the new process id, which the next line uses
                // for a second, process-specific foreground grant.
                pid = Spawn(updaterCopy, args, true, false);
                if (pid > 0) Log("UPDATE AllowSetForegroundWindow(" + pid + ") = " + AllowSetForegroundWindow(pid));
            }
            catch (Exception ex)
            {
                Log("UPDATE could not start the updater: " + ex.Message);
                // Resetting here means any exception, even one raised after Spawn already returned
                // an id, sends control to the failure branch.
                pid = 0;
            }
            if (pid > 0)
            {
                updPhase = 5;
                // Phase 5 plus a close time 4 s ahead; the spoken notice below runs in that window
                // before the game closes.
                updCloseAt = Time.realtimeSinceStartup + 4f;
                Speak("Yes. Updating to version " + updOffer["version"] + ". The game will close now. After the update you get the list of changes and a donate question.", true, "update");
            }
            else
            {
                updPhase = 9;
                Speak("Could not start the updater. The game goes on with the old version.", true, "update");
            }
        }

        //  Quotes one command-line argument so embedded quotes and
        //  backslashes cannot break out of it.
        private static string QuoteArg(string s)
        {
            // Follows the usual Windows argument-splitting rules. A run of backslashes is counted
            // and emitted only once the next character is known. Before a quote the run is doubled
            // plus one, so the quote stays literal; before the closing quote it is doubled.
            // Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". Null and empty both
            // yield "".
            if (s == null) s = "";
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in s)
            {
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                sb.Append(ch);
                slashes = 0;
            }
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Harmony prefix on menu key methods: returning false skips the game's own handler. While
        /// SetBlocking is set, every key is swallowed; while the update question is open, the key
        /// goes to UpdMenuKey by method name. Any exception falls back to running the original, so
        /// the menu never goes dead.
        /// </summary>
        public static bool MenuKeyPre(MenuModel __instance, MethodBase __originalMethod)
        {
            try
            {
                if (SetBlocking) return false;
                if (!UpdAsking) return true;
                UpdMenuKey(__originalMethod.Name);
                return false;
            }
            catch { return true; }
        }

        // ---- Protect ally warning
        private static bool escortAnnounced;
        /// <summary>
        /// The ally whose hit points are watched between ticks; escortHpLast holds its last
        /// reading, and -1 means none has been taken.
        /// </summary>
        private static ActorInstance escortHpAlly;
        private static int escortHpLast = -1;
        /// <summary>
        /// Real-time deadlines for the next regular tone and the next alarm; both are compared
        /// against the now passed to EscortTick.
        /// </summary>
        private static float escortNext, escortAlarmNext;

        /// <summary>
        /// In combat, finds the enemy nearest to either of party slots 1 and 2 (excluding p). An
        /// enemy counts only within Sfx.escortRange tiles, and beyond 1.6 tiles only if it targets
        /// that ally. Pixel distance is divided by 16 to give tiles. The result drives a panned
        /// tone that rises in pitch and rate as the enemy closes in, or an alarm when an enemy is
        /// within 1.6 tiles or the watched ally lost hit points.
        /// </summary>
        private void EscortTick(CharacterInstance p, float now)
        {
            if (!Sfx.escortOn || !Sfx.ready) return;
            if (gm.dungeon.mode != DungeonInstance.DungeonModes.Combat) return;
            CombatController cc = gm.dungeon.combatController;
            CharacterInstance ally = null;
            NpcInstance near = null;
            float nd = float.MaxValue;
            bool hpDrop = false;
            for (int i = 1; i <= 2; i++)
            {
                CharacterInstance c = gm.gameData.party[i];
                if (c == null || c == p || !Alive(c) || !c.IsInCombat()) continue;
                // A hit-point drop is detected only for the ally already being watched, against
                // the reading saved on the previous tick.
                if (c == escortHpAlly && escortHpLast >= 0 && c.hp < escortHpLast) hpDrop = true;
                foreach (NpcInstance n in cc.npcs)
                {
                    if (!Alive(n) || !n.IsInCombat() || !n.IsEnemyOf(c)) continue;
                    float d = Vector2.Distance(n.pos, c.pos) / 16f;
                    if (d > Sfx.escortRange) continue;
                    bool targeting = n.target == c;
                    if (!targeting && d > 1.6f) continue;
                    if (d < nd) { nd = d; ally = c; near = n; }
                }
            }
            // Keeps watching the previous ally when nobody is threatened now. Switching to a
            // different ally resets the baseline, so its first tick cannot look like a drop.
            CharacterInstance watch = ally ?? (escortHpAlly as CharacterInstance);
            if (watch != null && Alive(watch) && watch != escortHpAlly)
            {
                escortHpAlly = watch;
                escortHpLast = watch.hp;
            }
            // An hp drop raises the alarm only while some ally is threatened on this tick, however
            // far that enemy is.
            bool alarm = hpDrop && ally != null;
            if (escortHpAlly != null) escortHpLast = escortHpAlly.hp;
            if (ally == null)
            {
                // With no threat, the next tone is pulled to at most 0.1 s away, so a new threat
                // is heard almost at once instead of waiting out a long interval.
                escortNext = Math.Min(escortNext, now + 0.1f);
                return;
            }
            // Announced at most once here; nothing in this method clears the flag.
            if (!escortAnnounced)
            {
                escortAnnounced = true;
                Speak("Protect " + ally.GetCombatName(), false, "escort");
                Log("ESCORT cue on for " + ally.GetCombatName());
            }
            int dx, dy;
            TileDelta(p, ally, out dx, out dy);
            // Stereo pan by column offset: centre when dx is 0, otherwise 0.35 plus 0.13 per tile
            // toward that side, capped at 1. Example: dx = -3 gives -(0.35 + 0.39) = -0.74, and
            // any |dx| of 5 or more gives full pan.
            float pan = dx == 0 ? 0f : Mathf.Sign(dx) * Mathf.Clamp(0.35f + Math.Abs(dx) * 0.13f, 0.35f, 1f);
            if (nd <= 1.6f || alarm)
            {
                // While the alarm is cooling down, this returns without a regular tone, so close
                // threats stay silent between alarms instead of falling back to the tone.
                if (now < escortAlarmNext) return;
                if (Sfx.Play("escort_alarm", Sfx.escortVol, pan, 1f)) LogEscort("alarm", near, ally, nd, dx, dy, pan, 1f, alarm);
                escortAlarmNext = now + 0.75f;
                // Pushes the regular tone back 0.45 s so it doesn't sound right on top of the
                // alarm.
                escortNext = now + 0.45f;
                return;
            }
            if (now < escortNext) return;
            // closeness runs from 0 at the range edge to 1 on top of the ally. Pitch spans 0.85 to
            // 1.5, and the gap between tones shrinks from 0.9 s to 0.2 s. Example: an enemy at
            // half the range gives closeness 0.5, pitch 1.175 and a 0.55 s gap.
            float closeness = 1f - Mathf.Clamp01(nd / Sfx.escortRange);
            float pitch = 0.85f + 0.65f * closeness;
            if (Sfx.Play("escort", Sfx.escortVol, pan, pitch)) LogEscort("tone", near, ally, nd, dx, dy, pan, pitch, false);
            escortNext = now + Mathf.Lerp(0.9f, 0.2f, closeness);
        }

        private void LogEscort(string kind, NpcInstance n, CharacterInstance a, float d, int dx, int dy, float pan, float pitch, bool hpDrop)
        {
            // Counts only tones that actually played, because callers log only when Sfx.Play
            // returned true. The first 10, every 20th and every alarm are written to the log.
            Sfx.escortPlayed++;
            if (Sfx.escortPlayed <= 10 || Sfx.escortPlayed % 20 == 0 || kind == "alarm")
                Log("SFX escort " + kind + " #" + Sfx.escortPlayed + " " + n.GetCombatName() + " -> " + a.GetCombatName() + " dist " + d.ToString("0.0") + " tiles" + ((n.target == a) ? " (targeting ally)" : "") + ", ally from you dx " + dx + " dyNorth " + dy + " pan " + pan.ToString("0.00") + " pitch " + pitch.ToString("0.00") + ((hpDrop) ? " ally lost HP" : ""));
        }

        //  --- collision bump sensing ---
        //  The collision check is postfixed: we sound/speak only when the
        //  engine reported a collision for the player, so bump direction
        //  always matches the game's own answer.
        private static string JoinSentences(string a, string b)
        {
            // An empty b returns a as given, untrimmed. Otherwise a period is inserted only when a
            // lacks ending punctuation: "Wall" + "Exit" gives "Wall. Exit", and "Hi!" + "Exit"
            // gives "Hi! Exit".
            if (string.IsNullOrEmpty(b)) return a;
            a = a.TrimEnd();
            return a + ((!a.EndsWith(".") && !a.EndsWith("!") && !a.EndsWith("?")) ? ". " : " ") + b;
        }

        //  Universal short name for any map sprite.
        private static string FriendlyTile(string sprite)
        {
            // Missing sprite names count as walls. Results are memoised per sprite string in
            // friendlyCache, so the regex work runs once per distinct sprite.
            if (string.IsNullOrEmpty(sprite)) return "wall";
            string cached;
            if (friendlyCache.TryGetValue(sprite, out cached)) return cached;
            // Non-letters become separators, then each piece is split at camel-case and acronym
            // boundaries. Example: "StoneWall_02" gives the words stone and wall, and low
            // "stonewall" ends with "wall", so the result is "wall".
            string spaced = Regex.Replace(sprite, "[^A-Za-z]+", " ").Trim();
            List<string> words = new List<string>();
            string[] parts = spaced.Split(' ');
            for (int p = 0; p < parts.Length; p++)
            {
                if (parts[p].Length == 0) continue;
                string[] subs = Regex.Split(parts[p], "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");
                for (int s = 0; s < subs.Length; s++)
                    if (subs[s].Length > 0) words.Add(subs[s].ToLowerInvariant());
            }
            string low = string.Join("", words.ToArray());
            string outs;
            // Only a sprite name with no letters at all, such as "123", leaves words empty.
            if (words.Count == 0) outs = "wall";
            else if (wallish.Contains(words[0].ToLowerInvariant()) || words[0] == "wall" || low.EndsWith("wall") || low.StartsWith("dark") || low.StartsWith("wall")) outs = "wall";
            else if (words[0] == "ocean" || words[0] == "water" || words[0] == "river" || words[0] == "lake" || words[0] == "inlet" || words[0] == "sea") outs = (words[0] == "river") ? "river" : "water";
            else
            {
                List<string> keep = new List<string>();
                for (int i = 0; i < words.Count; i++)
                {
                    string w = words[i];
                    // The first word is always kept even if dropTok lists it; later words in
                    // dropTok are dropped.
                    if (i > 0 && dropTok.Contains(w)) continue;
                    if (w == "pic") w = "picture";
                    else if (w == "tv") w = "TV";
                    else if (w == "sofa") w = "couch";
                    keep.Add(w);
                }
                outs = string.Join(" ", keep.ToArray());
                if (outs.Length == 0) outs = "obstacle";
            }
            friendlyCache[sprite] = outs;
            return outs;
        }

        //  Surface family a footstep should sound like: wood (interiors),
        //  grass, stone, sand/dirt, tundra snow, carpet.
        private static string SurfaceOf(string sprite)
        {
            // Checks run in order and the first match wins, so a name containing several keywords
            // takes the earliest family. Example: "ForestPath" lowercases to "forestpath", which
            // hits "forest" and gives grass, not the dirt of "path". The tests are plain substring
            // matches, and null or unmatched names give wood.
            if (string.IsNullOrEmpty(sprite)) return "wood";
            string n = sprite.ToLowerInvariant();
            if (n.Contains("snow") || n.Contains("tundra") || n.StartsWith("ice")) return "snow";
            if (n.Contains("carpet") || n.StartsWith("rug") || n.StartsWith("mat")) return "carpet";
            if (n.Contains("grass") || n.Contains("plains") || n.Contains("forest") || n.Contains("fern")
                || n.Contains("jungle") || n.Contains("flower") || n.Contains("herb") || n.Contains("hedge")
                || n.Contains("shrub") || n.Contains("bush") || n.Contains("vine")) return "grass";
            if (n.Contains("dirt") || n.Contains("sand") || n.Contains("desert") || n.Contains("trail")
                || n.Contains("pebble") || n.Contains("rubble") || n.Contains("debris") || n.Contains("gravel")
                || n.Contains("crater") || n.Contains("mound") || n.Contains("rock") || n.Contains("hill")
                || n.Contains("mountain") || n.Contains("path")) return "dirt";
            if (n.Contains("street") || n.Contains("sidewalk") || n.Contains("road") || n.Contains("brick")
                || n.Contains("tile") || n.Contains("gray") || n.Contains("highway") || n.Contains("parking")
                || n.Contains("crosswalk") || n.Contains("lot") || n.Contains("bridge") || n.Contains("stage")
                || n.Contains("dais") || n.Contains("stair") || n.Contains("stone") || n.Contains("pave")
                || n.Contains("spanish") || n.Contains("square") || n.Contains("elevator")) return "stone";
            return "wood";
        }

        private static string SpriteAt(string[][] arr, int c, int r)
        {
            // The array is indexed column first, then row. Any out-of-range index, missing column
            // or exception gives null, which FriendlyTile reads as wall and SurfaceOf as wood.
            try { if (arr == null || c < 0 || r < 0 || c >= arr.Length || arr[c] == null || r >= arr[c].Length) return null; return arr[c][r]; }
            catch { return null; }
        }

        /// <summary>
        /// Plays one footstep each time the player's tile changes, in either a dungeon or the world
        /// map. The first call on a new map only records a baseline. Moves that jump more than one
        /// step are counted in stepJumps and stay silent.
        /// </summary>
        private static void StepTick()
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
                        // On a new map this stores the baseline and returns, so arriving on a map
                        // never sounds a step.
                        stepMap = d; stepC = c; stepR = r; stepPos = p.pos; return;
                    }
                    float distMoved = (p.pos - stepPos).magnitude;
                    // Updated on every call, so distMoved measures motion since the previous call,
                    // not since the last tile change.
                    stepPos = p.pos;
                    if (c == stepC && r == stepR) return;
                    // The tile baseline advances before the mute, mode, fade and menu checks, so
                    // steps taken while silenced don't all sound at once later.
                    stepC = c; stepR = r;
                    if (distMoved > 6f) { stepJumps++; return; } //  zone transition
                    if (!Sfx.stepsOn || d.mode != DungeonInstance.DungeonModes.Walk || gm.fader.IsFaded() || TopMenu() != null) return;
                    if (now - stepT < 0.085f) return; //  cap for held-diagonal sideways jumps
                    stepT = now;
                    string spr = SpriteAt(d.map.tileSprites, c, r);
                    // stepPanAlt's parity alternates the pan between +0.12 and -0.12 for a
                    // left/right gait. The log detail carries the tile and sprite name.
                    Sfx.Step(SurfaceOf(spr), p.isRunning, ((stepPanAlt++ & 1) != 0) ? 0.12f : -0.12f, c + "," + r + " " + spr);
                }
                else if (gm.worldMap != null)
                {
                    WorldMapInstance m = gm.worldMap;
                    int c = gm.gameData.currentWorldMapTileX, r = gm.gameData.currentWorldMapTileY;
                    if (!ReferenceEquals(stepMap, m)) { stepMap = m; stepC = c; stepR = r; return; }
                    if (c == stepC && r == stepR) return;
                    int manhattan = Math.Abs(c - stepC) + Math.Abs(r - stepR);
                    stepC = c; stepR = r;
                    // Any move other than exactly one orthogonal tile, diagonals included, is
                    // treated as a jump: counted and silent.
                    if (manhattan != 1) { stepJumps++; return; }
                    if (!Sfx.stepsOn || m.mode != WorldMapInstance.WorldMapModes.Walk || gm.gameData.vehicleState == GameData.VehicleStates.DRIVING || gm.fader.IsFaded() || TopMenu() != null) return;
                    if (now - stepT < 0.085f) return;
                    stepT = now;
                    string spr = SpriteAt(m.def.tileSprites, c, r);
                    Sfx.Step(SurfaceOf(spr), false, ((stepPanAlt++ & 1) != 0) ? 0.12f : -0.12f, c + "," + r + " " + spr);
                }
                else { stepMap = null; }
            }
            catch (Exception e) { LogOnce("StepTick", e.ToString()); }
        }

        //  One event per collided move: distinct obstacle keys do NOT
        //  consume each other (rapid turning against a wall must still
        //  make the sound). A continuous push on the same spot sounds at
        //  most once per 1.2s and is not spoken. Speech has its own
        //  longer per-key cooldown.
        private static void RegisterBump(string label, string key, string kind, float pan, string detail)
        {
            // bumpEvents counts every call, including those the throttle silences.
            float now = Time.realtimeSinceStartup;
            bumpEvents++;
            // A bump is fresh when 0.25 s have passed since the last bump event or the key
            // differs. Example, same key pushed continuously with events every 0.1 s: t=0 sounds
            // and may speak; t=0.1 to 1.1 are silent; t=1.2 plays sound only. It never goes fresh
            // again until the push stops for 0.25 s.
            bool fresh = now - bumpLastT > 0.25f || key != bumpLastKey;
            bumpLastT = now;  // sticky across the whole hold-window
            bumpLastKey = key;
            if (!fresh && now - bumpLastSound < 1.2f) return; // held-push throttle
            bool hold = !fresh;
            bumpLastSound = now;
            if (Sfx.bumpsOn && Sfx.Play("bump_" + kind, Sfx.bumpVol, pan, 1f)) { bumpSounds++; Sfx.bumpsPlayed++; }
            Log("BUMP " + kind + " '" + label + "'" + detail + ((hold) ? " (push continues, sound only)" : ""));
            if (hold || !Sfx.speakBumps || walk != null) return; //  no name spam while we are auto-walking
            // Speech cooldown per key: 8 s for walls, 3 s for everything else.
            float cool = (kind == "wall") ? 8f : 3f;
            float last;
            if (bumpSpokenAt.TryGetValue(key, out last) && now - last < cool) return;
            bumpSpokenAt[key] = now;
            // Bounds the per-key table: past 100 entries it is emptied, keeping only the current
            // key, so earlier keys may speak again before their cooldown ends.
            if (bumpSpokenAt.Count > 100) { bumpSpokenAt.Clear(); bumpSpokenAt[key] = now; }
            bumpSpoken++;
            Speak(label, lastSrc == "bump", "bump");
        }

        /// <summary>
        /// Harmony postfix on the collision check: __result false means no collision. Only
        /// collisions of the player in the dungeon currently held by gm are handled.
        /// </summary>
        public static void CollisionPost(IMovable __instance, DungeonInstance instance, bool __result)
        {
            if (!__result) return;
            try
            {
                if (gm == null || instance == null || instance != gm.dungeon || !Sfx.ready) return;
                CharacterInstance p = instance.GetPlayerCharacter();
                if (p == null || !ReferenceEquals(__instance, p)) return; //  NPC-vs-NPC not the player's business
                BumpDungeon(instance, p);
            }
            catch (Exception e) { LogOnce("CollisionPost", e.ToString()); }
        }

        /// <summary>
        /// Builds the spoken name of the obstacle at tile c,r and returns kind ("wall" or "object")
        /// and key through out parameters. A chest on the tile wins outright. Otherwise the tile's
        /// short name is combined with the first matching confirm hotspot's label.
        /// </summary>
        private static string ObjectLabel(DungeonInstance d, CharacterInstance p, int c, int r, Vector2 pt, Direction dir, out string kind, out string key)
        {
            kind = "object";
            key = "chest";
            foreach (DungeonInstance.ChestInstance ch in d.chestInstances)
            {
                if (ch == null || ch.mapDef == null) continue;
                // A chest matches when its tileY, with its sign flipped, equals r.
                if (ch.mapDef.tileX == c && (-ch.mapDef.tileY) == r)
                {
                    key = "chest " + c + "," + r;
                    return "Chest";
                }
            }
            string tileName = FriendlyTile(SpriteAt(d.map.tileSprites, c, r));
            bool structure = (tileName == "wall");
            if (structure) kind = "wall";
            //  Overlapping hotspots: take the first confirm hotspot whose
            //  rect holds the player or the pushing point; direction-gated
            //  confirms that don't fit are skipped.
            DungeonMap.Hotspot best = null;
            // Both points are truncated to whole units before the rect test; the first matching
            // hotspot in list order wins.
            Vector2Int pc = new Vector2Int((int)p.pos.x, (int)p.pos.y);
            Vector2Int pp = new Vector2Int((int)pt.x, (int)pt.y);
            foreach (DungeonMap.Hotspot h in d.map.hotspots)
            {
                if (!h.confirmRequired) continue;
                if (h.directionRequired != Direction.None && h.directionRequired != dir) continue;
                if (!h.rect.Contains(pc) && !h.rect.Contains(pp)) continue;
                best = h;
                break;
            }
            string label = null;
            bool exit = false;
            if (best != null)
            {
                Plugin.HsInfo info = I.GetInfo(best);
                // Label priority: an exit label (plus LockedReason's text when it returns one),
                // then the classified kind. Otherwise the first script message is used if it is at
                // most 90 characters and doesn't open with an all-caps speaker tag such as
                // "GUARD:".
                if (info.exitLabel != null)
                {
                    label = info.exitLabel;
                    exit = true;
                    string locked = I.LockedReason(info);
                    if (locked != null) label = label + ", " + locked;
                }
                else if (info.kind != null) label = info.kind;
                else
                {
                    string msg = I.FirstMessage(best.script, 0);
                    if (msg != null && msg.Length <= 90 && !Regex.IsMatch(msg, "^[A-Z][A-Z' .]{1,24}:")) label = msg;
                }
                if (structure && label != null)
                {
                    tileName = (exit ? "door" : "object"); //  the EXIT is the door, not the wall tile behind it
                    kind = "object";
                }
            }
            string composed = char.ToUpperInvariant(tileName[0]) + tileName.Substring(1);
            if (label != null) composed = JoinSentences(composed, label);
            // The key is fixed before the hint is added, so the same spot keeps the same key with
            // or without the hint.
            key = composed + "|" + c + "," + r;
            // hintedSpots.Add is true only the first time a hotspot is added, so the examine hint
            // is spoken once per hotspot, and never for exits. Example: a wall tile under an exit
            // labelled "To town" reads "Door. To town".
            if (best != null && !exit && hintedSpots.Add(best)) composed = JoinSentences(composed, "Press Confirm to examine");
            return composed;
        }

        /// <summary>
        /// Works out what the player hit, using only the input axes (curH, curV) whose sign matches
        /// the player's velocity. For each such direction it places three probe points 2 units past
        /// the collider edge: the middle and two points 3 units in from the corners. NPCs are
        /// checked before map obstacles, and the first hit ends the method, so at most one bump is
        /// registered per call. Horizontal directions are tried first.
        /// </summary>
        private static void BumpDungeon(DungeonInstance d, CharacterInstance p)
        {
            float h = curH, v = curV;
            List<Direction> dirs = new List<Direction>();
            // A zero velocity on an axis has sign 0, which never equals the sign of a pushed axis,
            // so that axis is ignored.
            if (Math.Abs(h) >= 0.35f && Math.Sign(p.velocity.x) == Math.Sign(h)) dirs.Add(h > 0 ? Direction.East : Direction.West);
            if (Math.Abs(v) >= 0.35f && Math.Sign(p.velocity.y) == Math.Sign(v)) dirs.Add(v > 0 ? Direction.North : Direction.South);
            if (dirs.Count == 0) return;

            int colW = p.GetColliderWidth(), colH = p.GetColliderHeight();
            foreach (Direction dir in dirs)
            {
                float x = p.pos.x, y = p.pos.y;
                float halfW = colW / 2f, halfH = colH / 2f;
                Vector2[] probes;
                switch (dir)
                {
                    case Direction.East:  probes = new Vector2[] { new Vector2(x + halfW + 2f, y), new Vector2(x + halfW + 2f, y + halfH - 3f), new Vector2(x + halfW + 2f, y - halfH + 3f) }; break;
                    case Direction.West:  probes = new Vector2[] { new Vector2(x - halfW - 2f, y), new Vector2(x - halfW - 2f, y + halfH - 3f), new Vector2(x - halfW - 2f, y - halfH + 3f) }; break;
                    case Direction.North: probes = new Vector2[] { new Vector2(x, y + halfH + 2f), new Vector2(x - halfW + 3f, y + halfH + 2f), new Vector2(x + halfW - 3f, y + halfH + 2f) }; break;
                    default:              probes = new Vector2[] { new Vector2(x, y - halfH - 2f), new Vector2(x - halfW + 3f, y - halfH - 2f), new Vector2(x + halfW - 3f, y - halfH - 2f) }; break;
                }
                float pan = 0f;
                // Only east and west are panned (±0.6); north and south play centred.
                if (dir == Direction.East) pan = 0.6f; else if (dir == Direction.West) pan = -0.6f;

                NpcInstance bestNpc = null;
                float bestNpcD = float.MaxValue;
                foreach (NpcInstance n in d.npcInstances)
                {
                    if (n == null || n.def == null || n.def.category == NpcLibrary.NpcCategory.Memory
                        || n.def.colliderWidth == 0 || n.def.colliderHeight == 0) continue;
                    // Monsters that aren't part of the running fight are ignored while combat is
                    // active.
                    if (n.def.monsterDefinitionName != null && d.combatController.active && !n.IsInCombat()) continue;
                    RectInt rct = n.GetColliderRectInt();
                    for (int k = 0; k < probes.Length; k++)
                    {
                        // A probe counts when it falls inside the NPC's collider widened by 3
                        // units on each side. Only the first hitting probe per NPC is measured.
                        if (probes[k].x >= rct.xMin - 3 && probes[k].x <= rct.xMax + 3 && probes[k].y >= rct.yMin - 3 && probes[k].y <= rct.yMax + 3)
                        {
                            // Distance is measured from the player's centre to the hitting probe,
                            // not to the NPC, so the nearest probe decides between NPCs.
                            float dd = (probes[k] - new Vector2(x, y)).sqrMagnitude;
                            if (dd < bestNpcD) { bestNpcD = dd; bestNpc = n; }
                            break;
                        }
                    }
                }
                if (bestNpc != null)
                {
                    bool monster = bestNpc.def.category == NpcLibrary.NpcCategory.Enemy;
                    // The key includes the NPC's position, so an NPC that moves gets a new key and
                    // is treated as a fresh bump.
                    RegisterBump((monster ? "Enemy " : "") + bestNpc.def.name, "npc " + bestNpc.def.name + bestNpc.pos, "person", pan,
                        " npc tile " + TileCol(bestNpc.pos.x) + "," + TileRow(bestNpc.pos.y) + " dir " + dir);
                    return;
                }

                for (int k = 0; k < probes.Length; k++)
                {
                    if (!d.map.IsObstacle(probes[k].x, probes[k].y)) continue;
                    int c = TileCol(probes[k].x), r = TileRow(probes[k].y);
                    // Negative x, positive y, or a tile index past the map size counts as the map
                    // edge, so inside the map y runs zero or below.
                    if (probes[k].x < 0 || probes[k].y > 0 || c >= d.map.sizeXTiles || r >= d.map.sizeYTiles)
                    {
                        RegisterBump("Edge of the map", "edge", "wall", pan, " dir " + dir);
                        return;
                    }
                    string kind, key;
                    string label = ObjectLabel(d, p, c, r, probes[k], dir, out kind, out key);
                    RegisterBump(label, key, kind, pan, " tile " + c + "," + r + " sprite " + SpriteAt(d.map.tileSprites, c, r) + " dir " + dir);
                    return;
                }
            }
            // Reached when the engine reported a collision but no probe found an NPC or obstacle;
            // logged only once under this key.
            LogOnce("bumpunresolved", "BUMP collision but no obstacle found at the probe points (pos " + p.pos + ")");
        }

        //  --- world map bumps ---
        public static void WorldMovePre(WorldMapInstance __instance)
        {
            // Harmony prefix: arms the postfix only when a step can start on this call (timer
            // expired, walking), and records the starting tile.
            try
            {
                wPreOk = false;
                if (gm == null || gm.gameData == null || !Sfx.ready) return;
                if (__instance.moveTimer <= 0f && __instance.mode == WorldMapInstance.WorldMapModes.Walk)
                {
                    wPreC = gm.gameData.currentWorldMapTileX;
                    wPreR = gm.gameData.currentWorldMapTileY;
                    wPreOk = true;
                }
            }
            catch { }
        }

        public static void WorldMovePost(WorldMapInstance __instance)
        {
            try
            {
                // Disarmed immediately, so one prefix arms exactly one postfix run.
                if (!wPreOk) return;
                wPreOk = false;
                GameData gd = gm.gameData;
                // Any tile change means the move succeeded, so there is no bump.
                if (gd.currentWorldMapTileX != wPreC || gd.currentWorldMapTileY != wPreR) return; //  moved fine
                if (gd.vehicleState == GameData.VehicleStates.DRIVING) return;
                float h = curH, v = curV;
                if (Math.Abs(h) < 0.35f && Math.Abs(v) < 0.35f) return;
                // Pressing Confirm on the blocked step is taken as using an entrance, not as a
                // bump.
                try { if (gm.player.GetButtonDown("Confirm")) return; } catch { } //  entrance tile (tent, town...)

                //  Steering priority: WEST > EAST > SOUTH(+1 row) > NORTH(-1 row)
                Direction d = gd.currentWorldMapDirection;
                int dc = 0, dr = 0;
                // The facing direction must agree with the stick's sign on its axis; otherwise no
                // bump is reported. Rows grow southward, so south adds 1 and north subtracts 1.
                if (d == Direction.West && h < 0) dc = -1;
                else if (d == Direction.East && h > 0) dc = 1;
                else if (d == Direction.South && v < 0) dr = 1;
                else if (d == Direction.North && v > 0) dr = -1;
                else return;

                int tc = wPreC + dc, tr = wPreR + dr;
                WorldMap wm = __instance.def;
                string label = null, kind = "wall";
                if (wm.IsOutOfBounds(tc, tr)) label = "Edge of the map";
                else
                {
                    // NPCs only count when walksUnder is set and they stand on the target tile.
                    foreach (WorldMapInstance.NpcInstance n in __instance.npcInstances)
                        if (n.walksUnder && n.tile.x == tc && n.tile.y == tr) { label = "Person"; kind = "person"; break; }
                    if (label == null && wm.IsObstacle(tc, tr))
                    {
                        string s = FriendlyTile(SpriteAt(wm.tileSprites, tc, tr));
                        label = char.ToUpperInvariant(s[0]) + s.Substring(1); //  "Cactus" not "cactus"
                        if (s != "wall") kind = "object";
                    }
                }
                // The target is in bounds, free of such NPCs and not an obstacle, so the blocked
                // move is left unexplained and silent.
                if (label == null) return;
                // Pan is -0.6 for west, 0.6 for east and 0 otherwise, taken from the column step.
                RegisterBump(label, label + "|" + tc + "," + tr, kind, dc * 0.6f, " world tile " + tc + "," + tr + " sprite " + SpriteAt(wm.tileSprites, tc, tr) + " dir " + d);
            }
            catch (Exception e) { LogOnce("WorldMovePost", e.ToString()); }
        }

        /// <summary>
        /// Classifies each hotspot once and caches the result. If Classify or FinishClassify
        /// throws, the partly filled info is still cached, so a failing hotspot isn't retried on
        /// every bump.
        /// </summary>
        private Plugin.HsInfo GetInfo(DungeonMap.Hotspot h)
        {
            Plugin.HsInfo info;
            if (!hsCache.TryGetValue(h, out info))
            {
                info = new Plugin.HsInfo();
                try
                {
                    Classify(h.script, info, 0, new List<KeyValuePair<IfCommand, bool>>());
                    FinishClassify(info);
                }
                catch (Exception e) { LogOnce("Classify", e.Message); }
                hsCache[h] = info;
            }
            return info;
        }

        /// <summary>
        /// Collects the items a script would grant in the current game state. path holds, for each
        /// enclosing if, the branch taken to reach the current block. An item is listed only if
        /// every enclosing if's conditions, all of which must pass, currently choose that branch.
        /// Nesting deeper than 6 levels is ignored.
        /// </summary>
        private void FindItems(Script s, List<string> items, int depth, List<KeyValuePair<IfCommand, bool>> path)
        {
            if (s == null || depth > 6) return;
            foreach (Command cmd in s.commands)
            {
                if (cmd is GetItemCommand)
                {
                    GetItemCommand gi = (GetItemCommand)cmd;
                    // Zero or negative quantities are skipped, and a quantity above 1 is shown as
                    // "name x N".
                    if (gi.quantity <= 0) continue;
                    bool reachable = true;
                    try
                    {
                        foreach (KeyValuePair<IfCommand, bool> step in path)
                        {
                            bool pass = true;
                            foreach (Condition cond in step.Key.conditions)
                                if (!cond.Check(gm.dungeon)) { pass = false; break; }
                            if (pass != step.Value) { reachable = false; break; }
                        }
                    }
                    catch { reachable = true; }
                    if (reachable) items.Add(gi.name + ((gi.quantity > 1) ? " x " + gi.quantity : ""));
                }
                else if (cmd is IfCommand)
                {
                    IfCommand ic = (IfCommand)cmd;
                    path.Add(new KeyValuePair<IfCommand, bool>(ic, true));
                    FindItems(ic.thenBlock, items, depth + 1, path);
                    // Each push is followed by a matching pop, so path always reflects exactly the
                    // ifs enclosing the block being scanned.
                    path.RemoveAt(path.Count - 1);
                    path.Add(new KeyValuePair<IfCommand, bool>(ic, false));
                    FindItems(ic.elseBlock, items, depth + 1, path);
                    path.RemoveAt(path.Count - 1);
                }
            }
        }
    }
}
