/*
 * Runs four features that share static state: an F1 settings menu, a combat auto-walk, ally
 * retreat in easier fights, and patch methods that scale combat values. The settings menu freezes
 * the game by setting Time.timeScale to 0. SetTick reads fresh key presses to move through a
 * lazily built list of items, changes values, saves them with Sfx.SaveCfg, and speaks each result.
 * CombatWalkTick rebuilds the steering values cwH and cwV on every tick, from a tile path to the
 * cwalk target. AllyRetreatTick sends an escort or a badly hurt ally to a safer tile, and takes
 * control back if that walk runs too long. The methods with __result, __instance and ref
 * parameters follow HarmonyLib's prefix and postfix shape, and change the values the game computes
 * while easyOn is set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GeoMythicaAccess;

public partial class Plugin
{
        // ---- F1 settings menu
        private static bool setOpen, setReleaseWait;
        /// <summary>
        /// Built on the first opening and then reused; setIdx is not reset when the menu opens, so
        /// the menu reopens on the item last used.
        /// </summary>
        private static List<SetItem> setItems;
        private static int setIdx;
        /// <summary>
        /// The last state seen for each menu key, used to act only on a fresh press; a key that is
        /// missing counts as up.
        /// </summary>
        private static readonly Dictionary<int, bool> setDown = new Dictionary<int, bool>();
        // F1, Escape, the arrows, Enter and Space.
        private static readonly int[] setVks = { 112, 27, 37, 38, 39, 40, 13, 32 };
        /// <summary>
        /// The time scale restored on close; if the game was already at 0 when the menu opened, 1
        /// is stored instead.
        /// </summary>
        private static float setPrevScale = 1f;

        /// <summary>
        /// One menu row: the item name, a getter that renders the value for speech, and a change
        /// action.
        /// </summary>
        private class SetItem {
            public string name;
            public Func<string> get;   // the value as spoken
            public Action<int> change; // -1 steps down, 1 steps up
        }

        // ---- Combat walk: steers the player to the target through the move axes
        private class CWalk {
            /// <summary>
            /// Once this target is no longer alive, the walk may switch to the next target.
            /// </summary>
            public ActorInstance target;
            public CharacterInstance player;
            /// <summary>
            /// Tiles from the player's tile towards the target, with the target's own tile removed;
            /// null until the next replan.
            /// </summary>
            public List<Vector2Int> path;
            /// <summary>
            /// idx is the path entry to head for next; stuck counts stalls in a row, and the walk
            /// stops on the sixth.
            /// </summary>
            public int idx, stuck;
            /// <summary>
            /// startT feeds the 40 second limit; lastMoveT is the last time of progress or of a
            /// deliberate wait; lastPlan is the time of the last pathfind; sideUntil ends a
            /// side-step.
            /// </summary>
            public float startT, lastMoveT, lastPlan, sideUntil;
            /// <summary>
            /// lastPos is where progress was last measured; side is the unit direction of the
            /// current side-step.
            /// </summary>
            public Vector2 lastPos, side;
            /// <summary>
            /// The target tile the current path was planned to; when the target changes tile, the
            /// walk replans.
            /// </summary>
            public Vector2Int planTo;
            public bool sideStep;
            /// <summary>
            /// Arrow keys in this set do not stop the walk while held; a key leaves the set once
            /// released, so its next press does stop it.
            /// </summary>
            public HashSet<int> ignoreKeys = new HashSet<int>();
        }
        /// <summary>
        /// Null while no walk is active.
        /// </summary>
        private static CWalk cwalk;
        /// <summary>
        /// The steering for this tick on the horizontal and vertical axes, each -1, 0 or 1.
        /// </summary>
        private static float cwH, cwV;

        // ---- Ally retreat
        private static readonly Dictionary<CharacterInstance, float> retreatStarted = new Dictionary<CharacterInstance, float>();
        /// <summary>
        /// retreatNext holds the earliest time each ally may get a new retreat plan;
        /// retreatStarted, just above, holds when each retreat walk began, for the 3 second
        /// timeout.
        /// </summary>
        private static readonly Dictionary<CharacterInstance, float> retreatNext = new Dictionary<CharacterInstance, float>();
        /// <summary>
        /// Retreat checks run at most every 0.2 seconds.
        /// </summary>
        private static float retreatTickNext;
        /// <summary>
        /// Counts retreats, so logging covers the first 30 and then every 20th.
        /// </summary>
        private static int retreatLogs;

        /// <summary>
        /// Each tick checks the reasons to stop first: player change, a fresh arrow press, a dead
        /// target, the time limit, or being in reach. It then replans if needed, handles stalls and
        /// side-steps, and last picks the axes towards the next path tile.
        /// </summary>
        private void CombatWalkTick() {
            CWalk c = cwalk;
            if (c == null) return;
            try {
                float now = Time.realtimeSinceStartup;
                CharacterInstance pc = FightPlayer();
                // The walk ends if the fighting player changed or the dungeon left combat mode.
                if (pc == null || pc != c.player || gm.dungeon.mode != DungeonInstance.DungeonModes.Combat) { StopCWalk("Stopped", false); return; }
                // arrow keys 37..40: a fresh press takes control back from the walk
                for (int vk = 37; vk <= 40; vk++) {
                    bool down = Down(vk);
                    // Releasing a key clears its ignore mark, so later presses count as fresh.
                    if (!down) c.ignoreKeys.Remove(vk);
                    else if (!c.ignoreKeys.Contains(vk)) { StopCWalk("Stopped", true); return; }
                }
                // steering input is rebuilt every tick
                cwH = cwV = 0f;
                CombatController cc = gm.dungeon.combatController;
                // While the combat controller is in another state, the walk waits; refreshing
                // lastMoveT keeps the wait from counting as a stall.
                if (cc.state != CombatController.States.None) { c.lastMoveT = now; return; }
                // tutorial message waiting for Enter
                if (gm.ui != null && gm.ui.tutorialMessageMenu != null && gm.ui.tutorialMessageMenu.activeSelf && tutWaitsEnter()) { c.lastMoveT = now; return; }
                // target down: chain to the next enemy or stop
                if (!Alive(c.target)) {
                    if (!Sfx.combatWalkChain) { StopCWalk("Target down", false); return; }
                    // Clearing path and stuck below makes the next step replan towards the new
                    // target from a clean stall count.
                    ActorInstance next = ResolveTarget(pc, true, out _);
                    if (next == null) { StopCWalk("No enemies left", false); return; }
                    c.target = next;
                    c.path = null;
                    c.stuck = 0;
                    Log("CWALK chain to " + next.GetCombatName());
                }
                // Counts from the walk start, waits included, so a walk that chains targets shares
                // one 40 second budget.
                if (now - c.startT > 40) { StopCWalk("Stopped, taking too long", true); return; }
                ActorInstance tg = c.target;
                // Checked before any movement, so a target already in reach ends the walk with a
                // sound and speech and no step.
                if (InReach(pc, tg)) {
                    FaceTarget(pc, tg);
                    Sfx.Play("in_range", Sfx.hitVol * 0.8f, PanFor(pc, tg), 1f);
                    StopCWalk("In range", false);
                    Speak("In range", true, "target");
                    return;
                }
                // The player's own action pauses the walk without counting as a stall.
                if (pc.combatState == ActorInstance.CombatStates.TakingAction) { c.lastMoveT = now; return; }
                int mc = TileCol(pc.pos.x), mr = TileRow(pc.pos.y);
                int gc = TileCol(tg.pos.x), gr = TileRow(tg.pos.y);
                // replan when the goal moves, the path is gone or the plan is stale; idx never moves backwards
                Vector2Int goal = new Vector2Int(gc, gr);
                // Replans when there is no path, when 0.4 seconds have passed, or when the target
                // changed tile. Each replan restarts at idx 1, since entry 0 is the player's own
                // tile.
                if (c.path == null || now - c.lastPlan > 0.4f || goal != c.planTo) {
                    c.lastPlan = now; c.planTo = goal;
                    List<Vector2Int> p = null;
                    try { p = DungeonPath(mc, mr, gc, gr, true); } catch (Exception e) { LogOnce("CWALK path", e.ToString()); }
                    // Example: a found path [start, a, b, target] becomes [start, a, b], and the
                    // walk heads for a. A two-tile path leaves only [start], so idx 1 runs past
                    // the end and the walk heads for the target's position.
                    if (p != null && p.Count >= 2) {
                        p.RemoveAt(p.Count - 1); // drop the target's own tile
                        c.path = p;
                        c.idx = 1;
                    } else c.path = null;
                }
                // stuck: side-step away from the path for a moment
                if ((pc.pos - c.lastPos).magnitude > 0.4f) { c.lastPos = pc.pos; c.lastMoveT = now; c.stuck = 0; }
                else if (now - c.lastMoveT > 0.8f && !c.sideStep) {
                    c.stuck++;
                    c.lastMoveT = now;
                    if (c.stuck >= 6) { StopCWalk("Stopped, blocked", true); return; }
                    float ex = tg.pos.x - pc.pos.x, ey = tg.pos.y - pc.pos.y;
                    // Side-steps go across the main axis to the target and alternate in sign.
                    // Example: target mostly to the right (ex 50, ey 10): stall 1 steps (0, -1),
                    // stall 2 steps (0, 1).
                    c.side = Mathf.Abs(ex) >= Mathf.Abs(ey)
                        ? new Vector2(0f, c.stuck % 2 != 0 ? -1f : 1f)
                        : new Vector2(c.stuck % 2 != 0 ? -1f : 1f, 0f);
                    c.sideStep = true;
                    c.sideUntil = now + 0.35f;
                    c.path = null; // replan from the new spot
                    Log("CWALK side-step " + c.stuck);
                }
                // For 0.35 seconds only the side direction is steered, and the path is ignored.
                if (c.sideStep) {
                    if (now < c.sideUntil) { cwH = c.side.x; cwV = c.side.y; return; }
                    c.sideStep = false;
                }
                Vector2 goalPix = tg.pos;
                if (c.path != null) {
                    // Looks only at entries from idx on and sets idx past the last one that
                    // matches the player's tile, so progress never goes back along the path.
                    for (int j = c.idx; j < c.path.Count; j++)
                        if (c.path[j].x == mc && c.path[j].y == mr) c.idx = j + 1;
                    // Once idx passes the end, the goal is the target's own position.
                    if (c.idx < c.path.Count) goalPix = TilePix(c.path[c.idx]);
                }
                float dx = goalPix.x - pc.pos.x, dy = goalPix.y - pc.pos.y;
                // An axis within 1.5 units of the goal gets no input. Example: dx -4 gives cwH -1;
                // dx 1 gives 0.
                cwH = Mathf.Abs(dx) > 1.5f ? Mathf.Sign(dx) : 0f;
                cwV = Mathf.Abs(dy) > 1.5f ? Mathf.Sign(dy) : 0f;
                // Standing on the goal point but not yet in reach: push along the longer axis of
                // the offset to the target, so there is always some input.
                if (cwH == 0f && cwV == 0f) {
                    // on the goal pixel but not in reach: step along the longer axis towards the target
                    float ex = tg.pos.x - pc.pos.x, ey = tg.pos.y - pc.pos.y;
                    if (Mathf.Abs(ex) >= Mathf.Abs(ey)) cwH = Mathf.Sign(ex);
                    else cwV = Mathf.Sign(ey);
                }
            } catch (Exception e) {
                // Any error is logged once under this key and ends the walk.
                LogOnce("CombatWalkTick", e.ToString());
                StopCWalk("Stopped", false);
            }
        }

        // input to the game is blocked while the settings menu is open or its keys are still held
        private static bool SetBlocking => setOpen || setReleaseWait;

        // button checks report "not pressed" while the settings menu blocks input
        public static void ButtonPost(ref bool __result) { if (SetBlocking) __result = false; }

        /// <summary>
        /// Spoken form of a toggle.
        /// </summary>
        private static string OnOff(bool b) => b ? "on" : "off";
        /// <summary>
        /// Example: 0.3 is spoken as "30 percent".
        /// </summary>
        private static string Pct(float v) => $"{Mathf.RoundToInt(v * 100)} percent";

        /// <summary>
        /// Moves one step, snaps the result to a multiple of step, and wraps past either end. The
        /// 0.001 margin keeps float error from wrapping early. Example: v 1, dir 1, step 0.1, range
        /// 0..1 gives 1.1, which is over 1.001, so the value becomes 0. Stepping down from lo wraps
        /// to hi.
        /// </summary>
        private static float Step(float v, int dir, float step, float lo, float hi) {
            float n = Mathf.Round((v + dir * step) / step) * step;
            if (n > hi + 0.001f) n = lo; else if (n < lo - 0.001f) n = hi;
            return Mathf.Clamp(n, lo, hi);
        }

        /// <summary>
        /// The order of the add calls below sets the menu order and the numbers spoken for each
        /// item.
        /// </summary>
        private static void BuildSetItems() {
            var items = new List<SetItem>();
            // A toggle flips whatever the direction, so left, right, Enter and Space all switch
            // it.
            Action<string, Func<bool>, Action<bool>> AddToggle = (n, g, s) => items.Add(new SetItem {
                name = n, get = () => OnOff(g()), change = _ => s(!g()) });
            Action<string, Func<float>, Action<float>, float, float, float, bool> AddValue = (n, g, s, step, lo, hi, pct) =>
                items.Add(new SetItem { name = n,
                    get = () => pct ? Pct(g()) : g().ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture),
                    change = d => s(Step(g(), d, step, lo, hi)) });

            AddToggle("Easier fights", () => Sfx.easyOn, v => Sfx.easyOn = v);
            AddToggle("Ally retreat, easier fights only", () => Sfx.allyRetreat, v => Sfx.allyRetreat = v);
            AddToggle("Protect ally warning", () => Sfx.escortOn, v => Sfx.escortOn = v);
            AddToggle("T walks to the target", () => Sfx.tWalkOn, v => Sfx.tWalkOn = v);
            AddToggle("Combat auto walk", () => Sfx.combatWalkOn, v => Sfx.combatWalkOn = v);
            AddToggle("Keep walking to the next enemy", () => Sfx.combatWalkChain, v => Sfx.combatWalkChain = v);
            AddToggle("Hit sounds", () => Sfx.hitOn, v => Sfx.hitOn = v);
            AddToggle("Target beacon", () => Sfx.beaconOn, v => Sfx.beaconOn = v);
            AddToggle("Speak target changes", () => Sfx.speakTargets, v => Sfx.speakTargets = v);
            AddToggle("Skill speech", () => Sfx.speakSkills, v => Sfx.speakSkills = v);
            AddToggle("Footsteps", () => Sfx.stepsOn, v => Sfx.stepsOn = v);
            AddToggle("Bump sounds", () => Sfx.bumpsOn, v => Sfx.bumpsOn = v);
            AddToggle("Name bumped objects", () => Sfx.speakBumps, v => Sfx.speakBumps = v);

            AddValue("Master volume", () => Sfx.master, v => Sfx.master = v, 0.1f, 0, 1, true);
            AddValue("Footstep volume", () => Sfx.stepVol, v => Sfx.stepVol = v, 0.1f, 0, 1, true);
            AddValue("Bump volume", () => Sfx.bumpVol, v => Sfx.bumpVol = v, 0.1f, 0, 1, true);
            AddValue("Beacon volume", () => Sfx.beaconVol, v => Sfx.beaconVol = v, 0.1f, 0, 1, true);
            AddValue("Protect warning volume", () => Sfx.escortVol, v => Sfx.escortVol = v, 0.1f, 0, 1, true);
            AddValue("Hit sound volume", () => Sfx.hitVol, v => Sfx.hitVol = v, 0.1f, 0, 1, true);
            // Enemy speed goes down to 0.2, not 0, and wraps between 0.2 and 1.
            AddValue("Easier fights, enemy speed", () => Sfx.easySpeed, v => Sfx.easySpeed = v, 0.1f, 0.2f, 1, true);
            AddValue("Easier fights, damage you take", () => Sfx.easyDamage, v => Sfx.easyDamage = v, 0.05f, 0, 1, true);
            // Ranges from 1 to 4 in steps of 0.5, spoken as a plain multiplier.
            AddValue("Easier fights, enemy attacks slower by", () => Sfx.easyAttack, v => Sfx.easyAttack = v, 0.5f, 1, 4, false);
            AddValue("Easier fights, Trash Talk length times", () => Sfx.easyTaunt, v => Sfx.easyTaunt = v, 0.5f, 1, 5, false);

            // Published only when complete, so the menu never sees a half-built list.
            setItems = items;
        }

        /// <summary>
        /// Example: with Footsteps selected, opening speaks "Mod settings. Footsteps, on, 11 of
        /// 23".
        /// </summary>
        private static void SetSpeak(bool withTitle) {
            var it = setItems[setIdx];
            Speak($"{(withTitle ? "Mod settings. " : "")}{it.name}, {it.get()}, {setIdx + 1} of {setItems.Count}", true, "settings");
        }

        /// <summary>
        /// Records the current state of every menu key, so the F1 press that opened the menu, still
        /// held, does not count as a fresh press that closes it.
        /// </summary>
        private static void SetOpenMenu() {
            if (setItems == null) BuildSetItems();
            setOpen = true;
            setReleaseWait = false;
            setDown.Clear();
            foreach (int vk in setVks) setDown[vk] = Down(vk);
            // Stored before pausing so SetClose can restore it.
            setPrevScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;          // freezes combat, cutscenes and walking
            StopWalkStatic();              // nothing auto-walks into the paused game
            Log("SETTINGS open (game paused)");
            SetSpeak(true);
        }

        /// <summary>
        /// setReleaseWait keeps game input blocked until every menu key is up, so the Escape or F1
        /// that closed the menu does not reach the game.
        /// </summary>
        private static void SetClose() {
            setOpen = false;
            setReleaseWait = true;
            Time.timeScale = setPrevScale;
            Log("SETTINGS closed");
            Speak("Settings closed", true, "settings");
        }

        private static void StopWalkStatic() {
            if (I != null) {
                I.StopWalk("Stopped", false);
                I.StopCWalk("Stopped", false);
            }
        }

        /// <summary>
        /// Three phases: waiting for menu keys to be released after closing, watching for F1 while
        /// closed, and handling fresh presses while open.
        /// </summary>
        private static void SetTick() {
            try {
                if (setReleaseWait) {
                    bool any = false;
                    foreach (int vk in setVks) if (Down(vk)) any = true;
                    // The wait ends only on a tick with no menu key down; focus is not checked
                    // here.
                    if (!any) setReleaseWait = false;
                    return;
                }
                if (!Application.isFocused) return;
                bool f1Down = Down(112); // F1
                // f1WasDown stays false when F1 has no entry yet.
                setDown.TryGetValue(112, out bool f1WasDown);
                if (!setOpen) {
                    setDown[112] = f1Down;
                    // Opens on a fresh F1 press only with Ctrl and Alt up, no update prompt
                    // showing, a game manager present and Sfx ready.
                    if (f1Down && !f1WasDown && !UpdAsking && !Down(17) && !Down(18) && gm != null && Sfx.ready) SetOpenMenu(); // 17 Ctrl, 18 Alt
                    return;
                }
                // Re-applies the pause on every tick while open, so any other change to the time
                // scale does not last.
                if (Time.timeScale != 0f) Time.timeScale = 0f;
                foreach (int vk in setVks) {
                    bool down = Down(vk);
                    setDown.TryGetValue(vk, out bool was);
                    setDown[vk] = down;
                    // All key states are updated first; only keys that just went down act.
                    if (!down || was) continue;
                    switch (vk) {
                        // Up wraps: from item 0 of 23, (0 + 22) % 23 gives 22, the last item.
                        case 38: setIdx = (setIdx + setItems.Count - 1) % setItems.Count; SetSpeak(false); break; // up
                        case 40: setIdx = (setIdx + 1) % setItems.Count; SetSpeak(false); break; // down
                        case 37: case 39: case 13: case 32: // left, right, Enter, Space
                            // Left steps down; right, Enter and Space step up.
                            setItems[setIdx].change(vk == 37 ? -1 : 1);
                            // Each change is saved at once.
                            Sfx.SaveCfg();
                            Log("SETTINGS " + setItems[setIdx].name + " = " + setItems[setIdx].get());
                            Speak($"{setItems[setIdx].name}, {setItems[setIdx].get()}", true, "settings");
                            break;
                        // Closing returns at once, so any keys later in the list are left for the
                        // release wait.
                        case 27: case 112: SetClose(); return; // Escape, F1
                    }
                }
            } catch (Exception e) {
                LogOnce("SetTick", e.ToString());
                // After an error the menu is closed and the time scale restored, so the game does
                // not stay paused.
                if (setOpen) { setOpen = false; Time.timeScale = setPrevScale; }
            }
        }

        // easier fights: escorts and badly hurt allies step away from charging enemies to the
        // safest tile nearby; a walk that runs too long gives control back to their normal AI
        private void AllyRetreatTick() {
            // Runs only in plain combat with easier fights and ally retreat on. For each eligible
            // ally it either times out a long retreat or looks for a threat and walks to the best
            // safer tile nearby.
            try {
                if (!Sfx.easyOn || !Sfx.allyRetreat || gm == null || gm.dungeon == null) return;
                DungeonInstance dungeon = gm.dungeon;
                CombatController cc = dungeon.combatController;
                // Outside plain combat the start times are cleared, so no timeout counts time
                // spent outside it.
                if (cc == null || !cc.active || dungeon.mode != DungeonInstance.DungeonModes.Combat
                    || cc.state != CombatController.States.None || dungeon.currentScript != null) {
                    retreatStarted.Clear();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                if (now < retreatTickNext) return;
                retreatTickNext = now + 0.2f;
                // no retreat while a tutorial forces an action or shows a message
                object tutObj = AccessTools.Field(typeof(CombatController), "tutorialController").GetValue(cc);
                if (tutObj != null) {
                    TutorialController tut = (TutorialController)tutObj;
                    if (tut.forceTutorialAction != TutorialController.ForceTutorialActions.None) return;
                    if (tut.currentItem is TutorialScript.MessageItem || tut.currentItem is TutorialScript.TitleItem) return;
                }
                CharacterInstance pc = dungeon.GetPlayerCharacter();
                RectInt bounds = cc.monsterGroup.GetCombatBoundsTiles();
                // Party slots 0 to 2 are checked.
                for (int i = 0; i <= 2; i++) {
                    CharacterInstance ally = gm.gameData.party[i];
                    if (ally == null || ally == pc || ally.isNonCombat || ally.def.uncontrollable || !ally.IsInCombat() || ally.hp <= 0) continue;
                    if (ally.combatState == ActorInstance.CombatStates.MovingToDestination) {
                        // Only walks started here have a start time, so an ally that is walking
                        // for other reasons is left alone.
                        if (retreatStarted.TryGetValue(ally, out float t0) && now - t0 > 3f) {
                            // still walking long after the start: give control back
                            // instead of leaving them stuck
                            ally.ResetDestination();
                            ally.velocity = Vector2.zero;
                            ally.combatState = ActorInstance.CombatStates.NotTakingAction;
                            retreatStarted.Remove(ally);
                            Log("RETREAT " + ally.GetCombatName() + " timed out, back to fighting");
                        }
                        continue;
                    }
                    // An ally no longer walking has finished or dropped its retreat, so its start
                    // time is dropped.
                    retreatStarted.Remove(ally);
                    // Only an ally that is idle or moving in to attack may retreat.
                    if (ally.combatState != ActorInstance.CombatStates.NotTakingAction && ally.combatState != ActorInstance.CombatStates.MovingToTargetToAttack) continue;
                    bool escortAlly = ally.def.gameOverOnDeath;
                    // Example: with a maximum of 50 HP, below 20 counts as desperate.
                    bool desperate = ally.hp < ally.GetMaxHP() * 0.4f;
                    if (!escortAlly && !desperate) continue; // healthy party members are left to their own behaviour
                    if (retreatNext.TryGetValue(ally, out float ready) && now < ready) continue; // too soon after the last plan
                    float dist = float.MaxValue;
                    List<NpcInstance> walkers = new List<NpcInstance>();
                    foreach (NpcInstance n in cc.npcs) {
                        if (!Alive(n) || n.IsStationary()) continue;
                        walkers.Add(n);
                        // Distance in tiles, at 16 units to a tile.
                        float dtiles = Vector2.Distance(n.pos, ally.pos) / 16f;
                        // a walker is a threat when close, or a bit farther when it targets this ally
                        if (dtiles < 2.5f || (n.target == ally && dtiles < 4f)) dist = Math.Min(dist, dtiles);
                    }
                    // With no threat, retreatNext is not set, so the ally is checked again on the
                    // next tick.
                    if (dist == float.MaxValue) continue;
                    Vector2Int here = Util.ToCombatTile(ally.pos);
                    Vector2Int best = here;
                    float bestScore = float.MinValue;
                    float hereSafety = Safety(here, walkers);
                    // Candidates lie 2 to 6 steps away in Manhattan distance, inside an 11 by 11
                    // square, within the combat bounds.
                    for (int dx = -5; dx <= 5; dx++)
                        for (int dy = -5; dy <= 5; dy++) {
                            int ring = Math.Abs(dx) + Math.Abs(dy);
                            if (ring < 2 || ring > 6) continue; // in place, or too far
                            Vector2Int tile = new Vector2Int(here.x + dx, here.y + dy);
                            if (!Util.RectIntContains(bounds, tile)) continue;
                            float safety = Safety(tile, walkers);
                            // A tile must be at least 1.5 tiles safer than the current one.
                            if (safety < hereSafety + 1.5f) continue; // only step towards real safety
                            // Safety counts up to 6 tiles; closer tiles win ties. Example: safety
                            // 5 at 3 steps scores 10 - 0.9 = 9.1.
                            float score = Math.Min(safety, 6) * 2f - ring * 0.3f;
                            if (escortAlly && pc != null) // keep the escort close to the player
                                score -= Vector2.Distance(Util.ToPixelPos(tile), pc.pos) / 16f * 0.4f;
                            // The game's move check runs only for tiles that would beat the best
                            // score so far.
                            if (score <= bestScore || !cc.IsMoveDestinationValid(tile, ally)) continue;
                            bestScore = score;
                            best = tile;
                        }
                    // Set even when no tile is chosen, so a failed search is not repeated for 2.5
                    // seconds.
                    retreatNext[ally] = now + 2.5f; // no new plan for this ally before then
                    if (best == here) continue; // everything in reach is as bad: keep fighting
                    // Hands the ally the new destination and clears its path state, so the game
                    // walks it there.
                    ally.destinationTile = best;
                    ally.firstTileOnPath = null;
                    ally.directionChangeCounter = 0;
                    ally.combatState = ActorInstance.CombatStates.MovingToDestination;
                    // reset animation, spell, target and queued actions before the walk
                    ally.animationFrame = ally.animationFrame2 = ally.animationFrame3 = 0;
                    ally.currentSpell = null;
                    ally.target = null;
                    ally.actionQueue.Clear();
                    ally.castTimeElapsed = 0;
                    // Starts the 3 second timeout checked above.
                    retreatStarted[ally] = now;
                    if (retreatLogs++ < 30 || retreatLogs % 20 == 0)
                        Log($"RETREAT #{retreatLogs} {ally.GetCombatName()}{(escortAlly ? " (escort)" : "")} hp {ally.hp}/{ally.GetMaxHP()} threat {dist:0.0} tiles -> tile {best} (safety {hereSafety:0.0} -> {Safety(best, walkers):0.0})");
                }
            } catch (Exception e) {
                // Errors are logged once; the tick simply ends.
                LogOnce("AllyRetreat", e.ToString());
            }
        }

        /// <summary>
        /// Returns the distance in tiles from the tile's position to the nearest walker, or 99 when
        /// there is none. All moving, live enemies count here, not only those close enough to be
        /// threats.
        /// </summary>
        private static float Safety(Vector2Int tile, List<NpcInstance> walkers) {
            Vector2 p = Util.ToPixelPos(tile);
            float nearest = 99f;
            foreach (NpcInstance n in walkers) nearest = Math.Min(nearest, Vector2.Distance(n.pos, p) / 16f);
            return nearest;
        }

        // Easier fights: each patch scales one value the game computes, and only while easyOn.
        // Enemies walk at easySpeed times their speed.
        public static void EasySpeedPost(NpcInstance __instance, ref float __result) {
            // Example: easySpeed 0.5 halves an enemy's walk speed. On any error, the game's value
            // is kept.
            try { if (Sfx.easyOn && __instance.def.category == NpcLibrary.NpcCategory.Enemy) __result *= Sfx.easySpeed; } catch { }
        }

        // The party takes easyDamage times the damage, rounded.
        public static void EasyDamagePre(ActorInstance __instance, ref int damage) {
            // Example: 7 damage at easyDamage 0.25 gives 1.75, rounded to 2.
            if (Sfx.easyOn && __instance is CharacterInstance) damage = Mathf.RoundToInt(damage * Sfx.easyDamage);
        }

        // Enemies wait easyAttack times as long between attacks.
        public static void EasyAttackPost(ref float __result) { if (Sfx.easyOn) __result *= Sfx.easyAttack; }

        // The Trash Talk buff lasts easyTaunt times as many ticks.
        public static void EasyTauntPost(BuffLibrary.Definition __result) {
            // Changes the returned definition in place. Example: 4 ticks at easyTaunt 1.5 becomes
            // 6.
            if (Sfx.easyOn && __result != null && __result.id == "TrashTalk") __result.tickCount = Mathf.RoundToInt(__result.tickCount * Sfx.easyTaunt);
        }

        // Spell.Execute prefix: snapshot enemy HPs so the postfix can tell whom the player's action hit
        public static void ExecPre(Spell __instance, ActorInstance actor) {
            // The snapshot is cleared on every call, so an action by anyone else leaves it empty.
            try {
                hitSnap.Clear();
                if (actor == null || gm == null || gm.dungeon == null || actor != gm.dungeon.GetPlayerCharacter()) return;
                var pc = actor as CharacterInstance;
                // An action counts as a plain attack when its name matches the player's manual or
                // basic attack name.
                hitIsAttack = pc != null && __instance != null && (__instance.name == pc.def.manualAttackName || __instance.name == pc.def.basicAttackName);
                // Skill speech names what the player uses; plain attacks are not named.
                if (Sfx.speakSkills && !hitIsAttack && __instance != null) Speak(__instance.name, true, "skill");
                // The HP snapshot is taken only while hit sounds are on.
                if (!Sfx.hitOn) return;
                foreach (NpcInstance wn in gm.dungeon.combatController.npcs)
                    if (wn != null) hitSnap[wn] = wn.hp;
            } catch { }
        }
}
