/*
 * Provides the plugin's Rewired input logging and keyboard binding repair, its spoken combat
 * targeting with an audio beacon, and its self-update prompt. Targeting starts from FightPlayer,
 * which returns a character only while a battle is active. ResolveTarget then chooses between the
 * game's own target, the target of a spell in progress, and a static auto-picked target that
 * DoTarget, TargetTick and BeaconTick all share. TargetTick resets that shared state outside a
 * fight, announces target and range changes, and then hands off to BeaconTick and EscortTick. The
 * update flow is a static phase machine advanced by UpdTick and armed by UpdInit: it spawns a
 * check helper, polls the helper's output file, asks Yes or No at the title screen, and finally
 * quits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Logs the attached controllers and what player 0 has assigned. Any exception is passed to
        /// LogOnce under this method's name instead of propagating.
        /// </summary>
        private static void LogControllers()
        {
            try
            {
                Log("Rewired: joysticks=" + ReInput.controllers.joystickCount
                    + " keyboard=" + (ReInput.controllers.Keyboard != null)
                    + " mouse=" + (ReInput.controllers.Mouse != null));
                foreach (Joystick js in ReInput.controllers.Joysticks)
                    Log("Rewired joystick id " + js.id + " '" + js.name + "' hw '"
                        + js.hardwareIdentifier + "' axes " + js.axisCount
                        + " buttons " + js.buttonCount + " enabled " + js.enabled
                        + " assigned " + ReInput.controllers.IsJoystickAssigned(js));
                // Player 0's assignments can differ from what is attached, so a joystick listed
                // above may not appear in these counts.
                Player p0 = ReInput.players.GetPlayer(0);
                Log("Rewired player0: joysticks " + p0.controllers.joystickCount
                    + ", keyboard " + p0.controllers.hasKeyboard
                    + ", mouse " + p0.controllers.hasMouse);
            }
            catch (Exception e) { LogOnce("LogControllers", e.ToString()); }
        }

        // Adds arrow keys and Enter to the live keyboard map when they are missing.
        private void EnsureBindings()
        {
            try
            {
                // Looks up the keyboard map with controller id, category and layout all 0. If the
                // player has no such map, nothing is dumped or added.
                ControllerMap map = gm.player.controllers.maps.GetMap(ControllerType.Keyboard, 0, 0, 0);
                if (map == null) { Log("BINDINGS: keyboard map not found"); return; }
                // The live bindings are dumped before any change, so the log shows the state the
                // additions started from.
                StringBuilder sb = new StringBuilder("BINDINGS live keyboard map:");
                foreach (ActionElementMap m in map.AllMaps)
                    sb.Append(" [" + m.actionDescriptiveName + " " + m.axisContribution
                        + " = " + m.keyCode + (m.enabled ? "" : " (disabled)") + "]");
                Log(sb.ToString());
                int added = 0;
                // Actions 1 and 2 are given their arrow keys as the negative and positive poles of
                // a horizontal and a vertical axis. Action 3 gets Enter on its positive pole,
                // which matches the "Enter confirms" log line below.
                added += EnsureKey(map, 1, Pole.Negative, KeyCode.LeftArrow);
                added += EnsureKey(map, 1, Pole.Positive, KeyCode.RightArrow);
                added += EnsureKey(map, 2, Pole.Positive, KeyCode.UpArrow);
                added += EnsureKey(map, 2, Pole.Negative, KeyCode.DownArrow);
                added += EnsureKey(map, 3, Pole.Positive, KeyCode.Return);
                // Counts only bindings created successfully in this call. A second call after a
                // fully successful first one reports 0.
                Log("BINDINGS: arrows move, Enter confirms; added " + added + " missing binding(s)");
            }
            catch (Exception e) { LogOnce("EnsureBindings", e.ToString()); }
        }

        /// <summary>
        /// Returns 1 when a binding was created and 0 otherwise, so the caller can sum the results.
        /// An existing binding counts only if it has the same action and key and is enabled. A
        /// disabled match leads to a new binding being created.
        /// </summary>
        private static int EnsureKey(ControllerMap map, int actionId, Pole pole, KeyCode key)
        {
            foreach (ActionElementMap m in map.AllMaps)
            {
                // The pole is not compared, so a key already bound to either pole of the action is
                // left as it is.
                if (m.actionId == actionId && m.keyCode == key && m.enabled) return 0;
            }
            // CreateElementMap reports whether the new element map was accepted. A false result is
            // logged and counts as 0.
            bool ok = map.CreateElementMap(actionId, pole, key, ModifierKeyFlags.None);
            Log("BINDINGS: " + key + " was missing for action " + actionId + ", added=" + ok);
            return ok ? 1 : 0;
        }

        private static string LogKeyName(string n)
        {
            // Key names found in logKeys are written verbatim. Null and every other name become
            // the same placeholder.
            return n != null && logKeys.Contains(n) ? n : "(other key)";
        }

        // Every attached joystick plus the keyboard. Joystick names are hardware
        // product strings (pad buttons, Rewired's own Joy1_ ids), never text a
        // player typed, so logging them is as safe as the key names.
        private void KeyLog()
        {
            try
            {
                // Logs the set of buttons held down, but only when that set changes since the
                // previous call.
                List<string> downKeys = new List<string>();
                // This array holds only the keyboard. Joysticks are handled in the separate loop
                // below with their own prefix.
                Controller[] attached = new Controller[] { ReInput.controllers.Keyboard };
                foreach (Controller kb in attached)
                {
                    // GetAnyButton is a quick test made before polling every button. A missing
                    // keyboard is skipped.
                    if (kb == null || !kb.GetAnyButton()) continue;
                    foreach (ControllerPollingInfo info in kb.PollForAllButtons())
                        downKeys.Add(LogKeyName(info.elementIdentifierName));
                }
                // Pad button names are logged raw with a "pad:" prefix. They are not filtered
                // through LogKeyName.
                foreach (Joystick js in ReInput.controllers.Joysticks)
                {
                    if (!js.GetAnyButton()) continue;
                    foreach (ControllerPollingInfo info in js.PollForAllButtons())
                        downKeys.Add("pad:" + info.elementIdentifierName);
                }
                // Sorting makes the string independent of polling order. The same held keys
                // therefore always give the same combo and are not logged again.
                downKeys.Sort();
                string combo = string.Join("+", downKeys.ToArray());
                // lastKeyLog is updated even after the cap is reached, so change detection keeps
                // working while logging is silent.
                if (combo == lastKeyLog) return;
                lastKeyLog = combo;
                // Post-increment means that, with the counter starting at zero, lines are written
                // for counts 0 through 599: 600 lines in all.
                if (keyLogCount++ >= 600) return;
                Log("KEYS down: " + (combo.Length == 0 ? "(none)" : combo));
            }
            catch (Exception e) { LogOnce("KeyLog", e.ToString()); }
        }

        /// <summary>
        /// Logs any enabled joystick axis whose raw value passes 0.25 in either direction, for
        /// example -0.30. The single joyNoiseLogs counter stops all such lines after 80, across
        /// every joystick and axis. A held axis logs on every call until that cap is reached.
        /// </summary>
        private void JoyNoise()
        {
            try
            {
                foreach (Joystick js in ReInput.controllers.Joysticks)
                {
                    if (!js.enabled) continue;
                    for (int i = 0; i < js.axisCount; i++)
                    {
                        float v = js.GetAxisRaw(i);
                        if (Mathf.Abs(v) > 0.25f && joyNoiseLogs < 80)
                        {
                            joyNoiseLogs++;
                            Log("JOYSTICK activity: '" + js.name + "' axis " + i + " = " + v.ToString("0.00"));
                        }
                    }
                }
            }
            catch (Exception e) { LogOnce("JoyNoise", e.ToString()); }
        }

        // Targeting, target announcements and the target beacon.
        // A tile offset is the pos difference divided by 16; positive y is north.

        private static void TileDelta(ActorInstance from, ActorInstance to, out int dx, out int dyNorth)
        {
            // Unity's Mathf.RoundToInt rounds halves to even. For example, from x 100 to x 140 the
            // difference 40/16 = 2.5 gives 2, while 3.5 would give 4.
            dx = Mathf.RoundToInt((to.pos.x - from.pos.x) / 16f);
            // A larger pos.y is taken as further north, with no flip.
            dyNorth = Mathf.RoundToInt((to.pos.y - from.pos.y) / 16f);
        }

        // "3 east 2 north"; "right on you" when on the same tile.
        private static string RelNorth(int dx, int dyNorth)
        {
            // For example, dx 3 and dyNorth -2 give "3 east 2 south". The east/west part always
            // comes first, and a zero axis is left out.
            if (dx == 0 && dyNorth == 0) return "right on you";
            List<string> parts = new List<string>();
            if (dx != 0) parts.Add(Math.Abs(dx) + (dx > 0 ? " east" : " west"));
            if (dyNorth != 0) parts.Add(Math.Abs(dyNorth) + (dyNorth > 0 ? " north" : " south"));
            return string.Join(" ", parts.ToArray());
        }

        // The controlled character's character instance, only while a battle is running.
        private static CharacterInstance FightPlayer()
        {
            // Returns null when there is no game manager or dungeon, or when the combat controller
            // is missing or not active.
            if (gm == null || gm.dungeon == null) return null;
            DungeonInstance d = gm.dungeon;
            if (d.combatController == null || !d.combatController.active) return null;
            return d.GetPlayerCharacter();
        }

        private static bool Alive(ActorInstance a)
        {
            // A hidden actor counts as not alive even with HP left, so it is never targeted or
            // listed.
            return a != null && a.hp > 0 && a.combatState != ActorInstance.CombatStates.Hidden;
        }

        // Our own auto-picked target, kept for the player who had it.
        private static ActorInstance autoTarget;
        /// <summary>
        /// DoTarget sets this pair, ResolveTarget replaces the target when it falls, and TargetTick
        /// clears both outside a fight. Keeping the player ties the pick to one character, so a
        /// hero switch does not inherit it.
        /// </summary>
        private static CharacterInstance autoTargetPlayer;

        // The explicit target: fightTarget, else the in-progress spell's target,
        // else our own auto-picked target. The nearest enemy only when allowNearest.
        private static ActorInstance ResolveTarget(CharacterInstance p, bool allowNearest,
            out bool explicitTarget)
        {
            // The order is: the game's fightTarget, then p.target but only while a spell is in
            // progress, then the auto target, and then the nearest enemy if allowed.
            explicitTarget = false;
            ActorInstance t = p.fightTarget;
            if (!Alive(t) && p.currentSpell != null) t = p.target;
            if (Alive(t)) { explicitTarget = true; return t; }
            // Nobody explicitly targeted: keep our own auto-picked target so the
            // player can move and act without switching every time one falls.
            if (autoTarget != null && autoTargetPlayer == p)
            {
                // The auto target is kept only while it is alive and still listed in the combat's
                // npcs. The as cast yields null for a non-NPC, which is not found in that list.
                if (Alive(autoTarget) && gm.dungeon.combatController.npcs.Contains(autoTarget as NpcInstance))
                {
                    explicitTarget = true;
                    return autoTarget;
                }
                // Once the auto target falls, the nearest living enemy replaces it at once, even
                // when allowNearest is false, and it counts as explicit. With no enemy left,
                // autoTarget becomes null and later calls skip this block.
                ActorInstance near = NearestEnemy(p);
                autoTarget = near;
                explicitTarget = near != null;
                return near;
            }
            // Reaching this line means there is no auto target for this player. The nearest enemy
            // returned here is not stored, and explicitTarget stays false.
            if (!allowNearest) return null;
            return NearestEnemy(p);
        }

        private static ActorInstance NearestEnemy(CharacterInstance p)
        {
            // Uses straight-line distance in pos units. Only a strictly smaller distance replaces
            // the best, so ties keep the first one in npcs order. Returns null when no enemy is
            // alive.
            CombatController cc = gm.dungeon.combatController;
            ActorInstance best = null;
            float bd = float.MaxValue;
            foreach (NpcInstance n in cc.npcs)
            {
                if (!Alive(n)) continue;
                float dd = Vector2.Distance(n.pos, p.pos);
                if (dd < bd) { bd = dd; best = n; }
            }
            return best;
        }

        private static string ShortName(ActorInstance a)
        {
            // Hyphens in the combat name become spaces, for a shorter spoken form.
            return a.GetCombatName().Replace("-", " ");
        }

        private static string ShortLine(CharacterInstance p, ActorInstance t)
        {
            int dx, dy;
            TileDelta(p, t, out dx, out dy);
            // The tile count is the larger of the two axis offsets. For example, dx 3 and dy -2
            // give "Name, 3 east 2 south, 3 tiles", followed by ", in range" for an NPC within
            // reach. Nothing is added when the target is out of range.
            int tiles = Math.Max(Math.Abs(dx), Math.Abs(dy));
            string line = ShortName(t) + ", " + RelNorth(dx, dy);
            if (tiles > 0) line += ", " + tiles + (tiles != 1 ? " tiles" : " tile");
            if (t is NpcInstance) line += InReach(p, t) ? ", in range" : "";
            return line;
        }

        // True when t is inside p's equipped action's reach. Only a melee action
        // is measured; anything else or anything weird counts as reachable,
        // so nothing is ever wrongly withheld; only a genuine miss is heard.
        private static bool InReach(CharacterInstance p, ActorInstance t)
        {
            try
            {
                // The character's autocast spell is the action that gets measured.
                Spell s = p.autocast;
                if (s == null || t == null || t == p || s.range != Spell.Ranges.Melee) return true;
                // Uses the larger tile buffer of the two actors. With both at 0, any combat tile
                // within 1 on each axis is in reach. Failing that, a straight-line distance of up
                // to (0+2)*16 = 32 units still counts.
                int buf = Math.Max(p.GetCombatTileBuffer(), t.GetCombatTileBuffer());
                // Compares combat tiles from Util.ToCombatTile, not the rounded 16-unit offsets
                // that TileDelta produces.
                Vector2Int a = Util.ToCombatTile(p.pos);
                Vector2Int b = Util.ToCombatTile(t.pos);
                if (Math.Abs(a.x - b.x) <= buf + 1 && Math.Abs(a.y - b.y) <= buf + 1) return true;
                return Vector2.Distance(p.pos, t.pos) <= (buf + 2) * 16f;
            }
            catch { return true; }
        }

        private static string TargetRelPart(ActorInstance a)
        {
            try
            {
                // Returns a suffix: empty outside a fight or on any error, ", you" for the
                // controlled character itself, and otherwise a direction such as ", 3 east".
                CharacterInstance p = FightPlayer();
                if (p == null || a == null) return "";
                if (a == p) return ", you";
                int dx, dyNorth;
                TileDelta(p, a, out dx, out dyNorth);
                return ", " + RelNorth(dx, dyNorth);
            }
            catch { return ""; }
        }

        private static string TargetLine(CharacterInstance p, ActorInstance t, bool withRange)
        {
            int dx, dy;
            TileDelta(p, t, out dx, out dy);
            // Uses the full combat name, with hyphens kept, plus current and maximum HP. "Out of
            // range" is added only when withRange is set and an NPC is measured outside reach.
            string s = t.GetCombatName() + ", " + RelNorth(dx, dy)
                + ", HP " + t.hp + " of " + t.GetMaxHP();
            if (withRange && t is NpcInstance && !InReach(p, t)) s += ", out of range";
            return s;
        }

        private void DoTarget()
        {
            try
            {
                CharacterInstance p = FightPlayer();
                // "Not in a fight" is spoken whenever FightPlayer finds no active battle.
                if (p == null) { Speak("Not in a fight", true, "target"); return; }
                // When both walk options are on and the axis patch is in place, TargetAndWalk
                // handles the whole command instead.
                if (Sfx.tWalkOn && Sfx.combatWalkOn && axisPatched) { TargetAndWalk(p); return; }
                bool explicitTgt;
                // Because allowNearest is false, null here means no explicit or auto target
                // exists. The nearest enemy is then picked and stored below.
                ActorInstance t = ResolveTarget(p, false, out explicitTgt);
                bool auto = false;
                if (t == null)
                {
                    // Nothing explicitly targeted: pick the nearest enemy and own
                    // it, so movement and targeting keep working without the
                    // explicit game target.
                    t = NearestEnemy(p);
                    if (t != null)
                    {
                        autoTarget = t;
                        autoTargetPlayer = p;
                        auto = true;
                        // Setting tgtLast to the new pick means TargetTick sees no change and does
                        // not announce it a second time. tgtHadExplicit lets a later loss of this
                        // target be spoken as "No target".
                        tgtLast = t;
                        tgtHadExplicit = true;
                    }
                }
                if (t == null) { Speak("No enemies left", true, "target"); return; }
                int dx, dy;
                TileDelta(p, t, out dx, out dy);
                Log("TARGET calc: player " + p.pos + " target " + t.pos
                    + " -> dx " + dx + " dyNorth " + dy + (auto ? " (auto picked nearest)" : ""));
                // For example: "Target Name, 2 west, 2 tiles, in range, HP 14". The "Target"
                // prefix is added only for a fresh auto pick.
                Speak((auto ? "Target " : "") + ShortLine(p, t) + ", HP " + t.hp,
                    true, "target");
            }
            catch (Exception e) { LogOnce("DoTarget", e.ToString()); }
        }

        private void DoEnemies()
        {
            try
            {
                CharacterInstance p = FightPlayer();
                if (p == null) { Speak("Not in a fight", true, "target"); return; }
                CombatController cc = gm.dungeon.combatController;
                List<NpcInstance> live = new List<NpcInstance>();
                // Dead and hidden NPCs are left out before counting.
                foreach (NpcInstance n in cc.npcs) if (Alive(n)) live.Add(n);
                if (live.Count == 0) { Speak("No enemies left", true, "target"); return; }
                // Sorts by straight-line distance, nearest first.
                live.Sort(delegate(NpcInstance a, NpcInstance b)
                {
                    return Vector2.Distance(a.pos, p.pos).CompareTo(Vector2.Distance(b.pos, p.pos));
                });
                bool explicitTgt;
                // This marks the current target in the list. An auto target counts, but the
                // nearest enemy is not substituted when nothing is targeted.
                ActorInstance t = ResolveTarget(p, false, out explicitTgt);
                StringBuilder sb = new StringBuilder();
                // The heading is "1 enemy: " or, for example, "3 enemies: ". Entries are separated
                // by "; " and the last one ends with ".".
                sb.Append(live.Count + (live.Count != 1 ? " enemies: " : " enemy: "));
                for (int i = 0; i < live.Count; i++)
                {
                    int dx, dy;
                    TileDelta(p, live[i], out dx, out dy);
                    sb.Append(ShortName(live[i]) + ", " + RelNorth(dx, dy));
                    if (live[i] == t) sb.Append(", target");
                    sb.Append(i < live.Count - 1 ? "; " : ".");
                }
                Speak(sb.ToString(), true, "target");
            }
            catch (Exception e) { LogOnce("DoEnemies", e.ToString()); }
        }

        // Target changes, a lost target and range changes are announced as
        // they happen. A controlled-character switch is tracked too but never
        // spoken, so switching heroes never shows as "target changed". The
        // announcements follow the speak-targets setting.
        private void TargetTick()
        {
            try
            {
                CharacterInstance p = FightPlayer();
                if (p == null)
                {
                    // Outside a fight, all targeting and escort state is reset so the next battle
                    // starts fresh. Both reach flags are set to true so no range change is
                    // pending.
                    autoTarget = null;
                    autoTargetPlayer = null;
                    escortAnnounced = false;
                    escortHpAlly = null;
                    escortHpLast = -1;
                    tgtLast = null;
                    tgtPlayerLast = null;
                    tgtHadExplicit = false;
                    tgtInReachSpoken = true;
                    tgtInReachPending = true;
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // Everything below, announcements and beacon included, runs only in the None
                // state.
                if (gm.dungeon.combatController.state != CombatController.States.None) return;
                bool tgtExplicit;
                // allowNearest is false, so an unset target stays null instead of following
                // whichever enemy is nearest.
                ActorInstance cur = ResolveTarget(p, false, out tgtExplicit);
                if (p != tgtPlayerLast)
                {
                    // Clearing tgtLast makes the new character's current target count as newly
                    // acquired below. Clearing tgtHadExplicit stops the previous hero's target
                    // from producing a "No target" line.
                    tgtPlayerLast = p;
                    tgtLast = null;
                    tgtHadExplicit = false;
                    Log("TARGET controlled character " + p.GetCombatName());
                }
                if (cur != tgtLast)
                {
                    ActorInstance old = tgtLast;
                    tgtLast = cur;
                    Log("TARGET changed: " + (old == null ? "none" : old.GetCombatName()) + " -> "
                        + (cur == null ? "none" : cur.GetCombatName()));
                    // Both reach flags are reset before the branches below recompute them for the
                    // new target.
                    tgtInReachSpoken = true;
                    tgtInReachPending = true;
                    if (cur != null && (Sfx.speakTargets
                        && gm.dungeon.combatController.state == CombatController.States.None))
                    {
                        // target acquired: say it
                        tgtHadExplicit = true;
                        tgtLastChangeSpeak = now;
                        Speak("Target " + ShortLine(p, cur), false, "target");
                        // A non-NPC target counts as in reach, so it never triggers a range
                        // announcement. For an NPC out of reach, both flags become false, and
                        // moving into reach later is spoken after the hold below.
                        tgtInReachSpoken = InReach(p, cur) || !(cur is NpcInstance);
                        tgtInReachPending = tgtInReachSpoken;
                    }
                    else if (cur == null && tgtHadExplicit && old != null
                        && (Sfx.speakTargets
                        && gm.dungeon.combatController.state == CombatController.States.None))
                    {
                        tgtHadExplicit = false;
                        Speak((Alive(old) ? "" : old.GetCombatName() + " defeated. ") + "No target",
                            false, "target");
                    }
                    else if (cur != null) { tgtInReachSpoken = InReach(p, cur); tgtInReachPending = tgtInReachSpoken; }
                }
                // A range change is spoken once it has held for half a second,
                // at most every 1.5 seconds.
                if (cur != null && cur is NpcInstance && Sfx.speakTargets
                    && gm.dungeon.combatController.state == CombatController.States.None)
                {
                    // Debounce: a new reach value first becomes pending and stamps its time. A
                    // flip back within half a second restarts that timing.
                    bool reach = InReach(p, cur);
                    if (reach != tgtInReachPending)
                    {
                        tgtInReachPending = reach;
                        tgtPendingSince = now;
                    }
                    else if (reach != tgtInReachSpoken && now - tgtPendingSince > 0.5f
                        && now - tgtLastRangeSpeak > 1.5f)
                    {
                        tgtInReachSpoken = reach;
                        tgtLastRangeSpeak = now;
                        int dx, dy;
                        TileDelta(p, cur, out dx, out dy);
                        Speak(reach ? cur.GetCombatName() + " in range"
                            : cur.GetCombatName() + " out of range, " + RelNorth(dx, dy), false, "target");
                    }
                }
                // Beacon and announcements wait out tutorial/message popups, whose
                // own contextual announcements would otherwise be cut off.
                if (gm.ui != null && gm.ui.tutorialMessageMenu != null && gm.ui.tutorialMessageMenu.activeSelf
                    && tutWaitsEnter()) return;
                // The beacon runs first and then the escort tick, both with the same clock
                // reading.
                BeaconTick(p, now);
                EscortTick(p, now);
            }
            catch (Exception e) { LogOnce("TargetTick", e.ToString()); }
        }

        // Soft generated beacons for the current target: pan and pitch encode
        // bearing, interval encodes distance, a separate clip when in reach.
        private void BeaconTick(CharacterInstance p, float now)
        {
            // Returns at once when the beacon is off, sound is not ready, the dungeon is not in
            // combat mode, the state is not None, or the next beacon is not yet due.
            if (!Sfx.beaconOn || !Sfx.ready) return;
            if (gm.dungeon.mode != DungeonInstance.DungeonModes.Combat) return;
            if (gm.dungeon.combatController.state != CombatController.States.None) return;
            if (now < beaconNext) return;
            bool explicitTgt;
            // Sfx.beaconNearest lets the beacon follow the nearest enemy when nothing is targeted.
            // The log below marks that case.
            ActorInstance t = ResolveTarget(p, Sfx.beaconNearest, out explicitTgt);
            // With no target, or with the player down, it checks again in half a second.
            if (t == null || !Alive(p)) { beaconNext = now + 0.5f; return; }
            int dx, dy;
            TileDelta(p, t, out dx, out dy);
            // The distance in tiles is Euclidean, computed from the rounded tile offsets, so dx 3
            // and dy 4 give 5.
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            bool inReach = InReach(p, t);
            // For example, dx 3 gives 0.5 + 0.375 = 0.875 to the right. Any |dx| of 4 or more is
            // fully to one side, and dx 0 is centred.
            float pan = dx != 0 ? Mathf.Sign(dx) * Mathf.Clamp(0.5f + Math.Abs(dx) * 0.125f, 0.5f, 1f) : 0f;
            // North is higher: dy 5 gives 1.2, and dy is capped at ±8, so the pitch stays between
            // 0.68 and 1.32.
            float pitch = Mathf.Clamp(1f + Mathf.Clamp(dy, -8, 8) * 0.04f, 0.68f, 1.32f);
            // Distance 0 gives 1.15, clamped to 1. Distance 10 gives 0.75. A distance of 17.5 or
            // more gives the 0.45 floor. Each result is then scaled by beaconVol.
            float vol = Sfx.beaconVol * Mathf.Clamp(1.15f - dist * 0.04f, 0.45f, 1f);
            string clip = inReach ? "beacon_near" : "beacon";
            // The counter and log advance only when Sfx.Play reports success. The first 8 beacons
            // and every 20th after that are logged.
            if (Sfx.Play(clip, vol, pan, pitch))
            {
                Sfx.beaconsPlayed++;
                if (Sfx.beaconsPlayed <= 8 || Sfx.beaconsPlayed % 20 == 0)
                    Log("SFX beacon #" + Sfx.beaconsPlayed + " -> " + t.GetCombatName()
                        + " dx " + dx + " dyNorth " + dy + " pan " + pan.ToString("0.00")
                        + " pitch " + pitch.ToString("0.00") + " vol " + vol.ToString("0.00")
                        + (inReach ? " in reach" : " out of reach")
                        + (explicitTgt ? "" : " (nearest, no target)"));
            }
            // Distance 0 gives 0.45 s, distance 5 gives 0.80 s, and 15 or more gives the 1.5 s
            // cap. The next time is set even when the clip did not play.
            beaconNext = now + Mathf.Clamp(0.45f + dist * 0.07f, 0.45f, 1.5f);
        }

        // Update-check flow: on launch start a11y_update_check.exe silently, at the
        // title screen ask Yes/No by voice, on Yes close the game for the updater.

        public const string VERSION = "0.2.1";
        /// <summary>
        /// The Windows process-creation flag that lets a child leave its parent's job object.
        /// </summary>
        private const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
        /// <summary>
        /// The phases are: 0 off, 1 waiting until updAt to spawn the helper, 2 polling the helper's
        /// output until updAt, 3 holding an offer for the title screen, 4 asking, 5 closing at
        /// updCloseAt, and 9 finished.
        /// </summary>
        private static int updPhase;
        /// <summary>
        /// updBlockUntil extends UpdAsking past phase 4. updLastKbd is the last time a raw prompt
        /// key was down. updLastMove debounces choice moves.
        /// </summary>
        private static float updAt, updBlockUntil, updLastKbd, updLastMove, updCloseAt;
        // 0 is Yes, 1 is No.
        private static int updChoice;
        /// <summary>
        /// Holds the helper's parsed result once an offer is accepted. Its version key is read when
        /// asking.
        /// </summary>
        private static Dictionary<string, string> updOffer;
        /// <summary>
        /// Stores the last seen down state of each prompt key, so only new presses act.
        /// </summary>
        private static readonly Dictionary<int, bool> updKeys = new Dictionary<int, bool>();
        // The arrows, Enter, Space, Z, Y, N and Escape.
        private static readonly int[] UpdVks = { 37, 38, 39, 40, 13, 32, 90, 89, 78, 27 };

        /// <summary>
        /// The field order and types follow the Win32 STARTUPINFOW layout for marshalling, and cb
        /// must hold the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }
        /// <summary>
        /// CreateProcessW may write into the command line, so it is passed as a StringBuilder
        /// buffer rather than a string.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessW(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        private static bool UpdAsking
        {
            // True while the prompt is open and, after it closes, until updBlockUntil passes.
            get { return updPhase == 4 || Time.realtimeSinceStartup < updBlockUntil; }
        }

        private static Dictionary<string, string> ReadKv(string path)
        {
            // Keys are matched case-insensitively and values are kept as written. A later
            // duplicate key overwrites an earlier one. File read errors propagate to the caller.
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                string s = line.Trim();
                // Blank lines, lines starting with ; or #, and [section] headers are skipped.
                if (s.Length == 0 || s.StartsWith(";") || s.StartsWith("#") || s.StartsWith("[")) continue;
                int eq = s.IndexOf('=');
                // A line needs a key before '=': "=x" and lines without '=' are skipped. " version
                // = 0.3.0 " becomes version mapped to 0.3.0.
                if (eq < 1) continue;
                r[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
            }
            return r;
        }

        // true when a.b.c parses greater than x.y.z
        private static bool Newer(string server, string mine)
        {
            try
            {
                string[] a = server.Split('.');
                string[] b = mine.Split('.');
                for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                {
                    int x = i < a.Length ? int.Parse(a[i]) : 0;
                    int y = i < b.Length ? int.Parse(b[i]) : 0;
                    if (x != y) return x > y;
                }
            }
            catch { }
            return false;
        }

        // Start the helper; with breakaway, first break away from the game's Job
        // object so it outlives the process, then without if the job forbids it.
        private static int Spawn(string exe, string args, bool breakaway, bool hide)
        {
            // Hiding combines CREATE_NO_WINDOW with a hidden show state through
            // STARTF_USESHOWWINDOW.
            uint extra = hide ? 0x08000000u /*CREATE_NO_WINDOW*/ : 0u;
            // With breakaway there are two attempts, first with the breakaway flag and then
            // without it. Without breakaway there is a single attempt.
            uint[] tries = breakaway ? new[] { CREATE_BREAKAWAY_FROM_JOB | extra, extra }
                                     : new[] { extra };
            foreach (uint flags in tries)
            {
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                if (hide) { si.dwFlags = 1 /*STARTF_USESHOWWINDOW*/; si.wShowWindow = 0; }
                PROCESS_INFORMATION pi;
                // The executable path is quoted as the first word of the command line. The working
                // directory is the folder that contains the game's data folder.
                StringBuilder cmd = new StringBuilder("\"" + exe + "\" " + args, 4096);
                if (CreateProcessW(exe, cmd, IntPtr.Zero, IntPtr.Zero, false, flags, IntPtr.Zero,
                    Path.GetDirectoryName(UnityEngine.Application.dataPath), ref si, out pi))
                {
                    // Both handles are closed right away, so only the process id is kept. The
                    // helper keeps running independently.
                    CloseHandle(pi.hThread);
                    CloseHandle(pi.hProcess);
                    Log("UPDATE started " + cmd + ((flags & CREATE_BREAKAWAY_FROM_JOB) != 0 ? " (breakaway)" : "")
                        + ", process " + pi.dwProcessId);
                    return pi.dwProcessId;
                }
                Log("UPDATE CreateProcess failed, flags 0x" + flags.ToString("X") + ", error " + Marshal.GetLastWin32Error());
            }
            // 0 means every attempt failed, and callers treat it as no process.
            return 0;
        }

        /// <summary>
        /// All update files live beside the plugin in pluginDir.
        /// </summary>
        private static string UpdPath(string name) { return Path.Combine(pluginDir, name); }

        // Success flag first, then decide whether to check.
        private static void UpdInit()
        {
            try
            {
                // The flag file reports a finished install. It is spoken and then deleted, so the
                // message is heard only on the first launch after the update. A missing or empty
                // version falls back to VERSION.
                string flag = UpdPath("update_installed.flag");
                if (File.Exists(flag))
                {
                    Dictionary<string, string> f = ReadKv(flag);
                    string ver;
                    if (!f.TryGetValue("version", out ver) || ver == "") ver = VERSION;
                    string mode;
                    f.TryGetValue("changelog", out mode);
                    Log("UPDATE installed flag found: version " + ver + ", changelog=" + mode
                        + ", donate=" + (f.ContainsKey("donate") ? f["donate"] : "")
                        + ", donate_choice=" + (f.ContainsKey("donate_choice") ? f["donate_choice"] : ""));
                    string full = "";
                    // Mode "window" skips the spoken notes. Any other value, or none at all,
                    // speaks them.
                    if (mode != "window")
                    {
                        // spoken after the version: the new-version release notes
                        try
                        {
                            string cl = UpdPath("update_changelog.txt");
                            if (File.Exists(cl))
                            {
                                List<string> items = new List<string>();
                                foreach (string ln in File.ReadAllLines(cl))
                                {
                                    // Leading dashes and spaces and trailing periods are stripped,
                                    // and empty lines are dropped. For example, the lines "- A."
                                    // and "- B" become " What's new: A. B.".
                                    string t = ln.Trim().TrimStart('-', ' ');
                                    if (t.Length > 0) items.Add(t.TrimEnd('.'));
                                }
                                full = " What's new: " + string.Join(". ", items.ToArray()) + ".";
                                // Long notes are cut to 3000 characters followed by "...".
                                if (full.Length > 3000) full = full.Substring(0, 3000) + "...";
                            }
                        }
                        catch (Exception e) { Log("UPDATE changelog read failed: " + e.Message); }
                    }
                    Speak("Update installed, version " + ver + "." + full, false, "update");
                    try { File.Delete(flag); Log("UPDATE flag deleted"); }
                    catch (Exception e) { Log("UPDATE flag delete failed: " + e.Message); }
                }
                // Each gate that fails leaves updPhase at 0, so no check runs this launch. An
                // autotest run disables the check unless autotest_update.txt is also present.
                string ini = UpdPath("update.ini");
                if (!File.Exists(ini)) { Log("UPDATE no update.ini, check off"); return; }
                Dictionary<string, string> iv = ReadKv(ini);
                string en;
                if (iv.TryGetValue("enabled", out en) && en == "0") { Log("UPDATE enabled=0 in update.ini, check off"); return; }
                if (!File.Exists(UpdPath("a11y_update_check.exe"))) { Log("UPDATE a11y_update_check.exe missing, check off"); return; }
                if (File.Exists(UpdPath("autotest.txt")) && !File.Exists(UpdPath("autotest_update.txt")))
                {
                    Log("UPDATE autotest run: check off");
                    return;
                }
                updPhase = 1;
                // The helper is spawned 3 seconds later by UpdTick.
                updAt = Time.realtimeSinceStartup + 3f; // let the game settle first
            }
            catch (Exception e) { LogOnce("UpdInit", e.ToString()); }
        }

        private void UpdTick()
        {
            // Phases 0 and 9 are idle, so nothing is read or spawned.
            if (updPhase == 0 || updPhase == 9) return;
            float now = Time.realtimeSinceStartup;
            try
            {
                if (updPhase == 1 && now >= updAt)
                {
                    string outf = UpdPath("update_check.txt");
                    // Any old output is deleted first, so a previous run's result is not read as
                    // this run's answer.
                    try { if (File.Exists(outf)) File.Delete(outf); } catch { }
                    // The helper is started hidden and without breakaway. If it fails to start,
                    // the flow ends silently at phase 9.
                    int pid = Spawn(UpdPath("a11y_update_check.exe"), "--ini \"" + UpdPath("update.ini") + "\" --out \"" + outf + "\" --log \"" + UpdPath("update_log.txt") + "\"", false, true);
                    if (pid == 0) { updPhase = 9; return; }
                    updPhase = 2;
                    updAt = now + 40f;
                }
                else if (updPhase == 2)
                {
                    string outf = UpdPath("update_check.txt");
                    if (File.Exists(outf))
                    {
                        Dictionary<string, string> r;
                        // If the file exists but cannot be read, this call returns and the file is
                        // read again on a later call.
                        try { r = ReadKv(outf); } catch { return; } // helper still writing
                        string status; r.TryGetValue("status", out status);
                        string mod; r.TryGetValue("mod", out mod);
                        string sver; r.TryGetValue("version", out sver);
                        string dl; r.TryGetValue("download", out dl);
                        string sha; r.TryGetValue("sha256", out sha);
                        if (status != "ok")
                        {
                            string err; r.TryGetValue("error", out err);
                            Log("UPDATE check failed (silent): " + err);
                            updPhase = 9;
                            return;
                        }
                        Log("UPDATE check ok: server version " + sver + ", mine " + VERSION + ", mod " + mod);
                        // The offer must name this plugin's mod id, include a download, and carry
                        // a 64-character sha256, the hex length of a SHA-256 digest. Anything else
                        // ends the flow silently.
                        if (mod != "geomythica" || dl == null || dl == "" || sha == null || sha.Length != 64)
                        {
                            Log("UPDATE version file not usable, ignored");
                            updPhase = 9;
                            return;
                        }
                        // An offer is made only when the server version is strictly newer than
                        // VERSION according to Newer.
                        if (!Newer(sver, VERSION))
                        {
                            Log("UPDATE up to date");
                            updPhase = 9;
                            return;
                        }
                        updOffer = r;
                        updPhase = 3;
                    }
                    else if (now > updAt)
                    {
                        Log("UPDATE no answer from the check helper in 40 s, giving up (silent)");
                        updPhase = 9;
                    }
                }
                else if (updPhase == 3)
                {
                    // Ask only at the title screen; once play has started without
                    // a menu, wait for the next launch.
                    MenuModel top = TopMenu();
                    // It asks only when the top menu's type is named TitleScreen and the window
                    // has focus. Otherwise phase 3 keeps waiting.
                    if (top != null && top.GetType().Name == "TitleScreen" && Application.isFocused)
                    {
                        updPhase = 4;
                        updChoice = 0;
                        updKeys.Clear();
                        // Seeding updKeys with the current key states means a key already held
                        // when the prompt opens is not taken as a press.
                        foreach (int vk in UpdVks) updKeys[vk] = Down(vk);
                        Log("UPDATE asking, Yes or No (" + updOffer["version"] + ")");
                        // Yes is preselected as choice 0, and the speech says so.
                        Speak("Update available, version " + updOffer["version"] + ". Install now? Yes or No. Yes, 1 of 2.", true, "update");
                    }
                    else if (top == null && gm != null && gm.dungeon != null && gm.dungeon.map != null)
                    {
                        Log("UPDATE offer came after the title screen; will ask next launch");
                        updPhase = 9;
                    }
                }
                else if (updPhase == 4)
                {
                    UpdAskKeys(now);
                }
                else if (updPhase == 5 && now >= updCloseAt)
                {
                    Log("UPDATE closing the game for the updater");
                    updPhase = 9;
                    Application.Quit();
                }
            }
            catch (Exception e) { LogOnce("UpdTick", e.ToString()); updPhase = 9; }
        }

        private void UpdAskKeys(float now)
        {
            // Losing focus clears the key history. After focus returns, a key that is still held
            // counts as a new press.
            if (!Application.isFocused) { updKeys.Clear(); return; }
            // While Alt is held, key states are still recorded, but no move or pick happens.
            bool alt = Down(0x12);
            foreach (int vk in UpdVks)
            {
                bool d = Down(vk);
                bool was;
                updKeys.TryGetValue(vk, out was);
                updKeys[vk] = d;
                // Any prompt key that is down stamps updLastKbd. UpdMenuKey uses this to ignore
                // menu events within 0.25 s.
                if (d) updLastKbd = now;
                if (!d || was || alt) continue;
                // All four arrows toggle the same two choices. The loop continues, so other keys
                // are still checked in the same call.
                if (vk >= 37 && vk <= 40) { UpdMove(now); continue; }
                // Enter, Space and Z confirm the current choice. Otherwise Y picks Yes, while N
                // and Escape pick No.
                if (vk == 13 || vk == 32 || vk == 90) { UpdPick(updChoice == 0); return; }
                UpdPick(vk == 89);
                return;
            }
        }

        private static void UpdMove(float now)
        {
            // A second move within 70 ms is ignored.
            if (now - updLastMove < 0.07f) return; // key repeat
            updLastMove = now;
            // With only two choices, the move toggles between 0 and 1.
            updChoice = 1 - updChoice;
            Speak(updChoice == 0 ? "Yes, 1 of 2" : "No, 2 of 2", true, "update");
        }

        // Confirm, Cancel or any other menu key while asking.
        private static void UpdMenuKey(string name)
        {
            float now = Time.realtimeSinceStartup;
            // Menu events act only during the prompt and only when no raw key was seen in the last
            // 0.25 s. This keeps one key press from counting twice.
            if (updPhase != 4 || now - updLastKbd < 0.25f) return; // key path handles it
            if (name == "OnConfirm") { I.UpdPick(updChoice == 0); return; }
            if (name == "OnCancel") { I.UpdPick(false); return; }
            // Any other menu key name toggles the choice, the same as an arrow.
            UpdMove(now);
        }
    }
}
