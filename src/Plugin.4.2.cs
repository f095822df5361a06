using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        // classify a hotspot's script: exit target, shop, bank or bed
        void Classify(Script s, HsInfo info, int depth, List<KeyValuePair<IfCommand, bool>> path)
        {
            // Depth cap of 6 stops runaway recursion through nested if, query and simultaneous
            // blocks; commands deeper than that are not classified.
            if (s == null || depth > 6) return;
            foreach (var c in s.commands)
            {
                // Only the first exit reached in command order is kept; exitPath copies the
                // current if-branch stack so LockedReason can later re-check each gate on the way
                // to that exit.
                if (c is StartDungeonCommand sd) { if (info.exitLabel == null) { info.exitLabel = "Exit to " + LevelName(sd.path); info.exitPath = new List<KeyValuePair<IfCommand, bool>>(path); } }
                else if (c is StartWorldMapCommand sw) { if (info.exitLabel == null) { info.exitLabel = "Exit to " + LevelName(sw.path); info.exitPath = new List<KeyValuePair<IfCommand, bool>>(path); } }
                else if (c is ShopCommand) { info.kind = "Shop"; }
                else if (c is BankCommand) { if (info.kind == null) info.kind = "Bank"; }
                else if (c is GoToInnCommand) info.bed = true;
                else if (c is IfCommand ic) { path.Add(new KeyValuePair<IfCommand, bool>(ic, true)); Classify(ic.thenBlock, info, depth+1, path); path.RemoveAt(path.Count-1); path.Add(new KeyValuePair<IfCommand, bool>(ic, false)); Classify(ic.elseBlock, info, depth+1, path); path.RemoveAt(path.Count-1); }
                else if (c is QueryCommand q) { Classify(q.onYes, info, depth+1, path); Classify(q.onNo, info, depth+1, path); }
                else if (c is SimultaneousCommand sm) { foreach (var sc in sm.scripts) Classify(sc, info, depth+1, path); }
            }
        }
        /// <summary>
        /// A bed overrides everything: exit and shop or bank labels are dropped, since using the
        /// spot keeps the player in the room.
        /// </summary>
        void FinishClassify(HsInfo info)
        {
            if (info.bed) { info.exitLabel = null; info.exitPath = null; info.kind = "Bed. Sleep to restore HP, you stay in this room"; }
        }

        // first message a script would show, looking into if branches
        string FirstMessage(Script s, int depth)
        {
            // Depth cap of 4 here; only if branches are searched, and the then branch is tried
            // before the else branch.
            if (s == null || depth > 4) return null;
            foreach (var c in s.commands)
            {
                // A message that cleans to empty text is skipped so the next message can be
                // returned instead.
                if (c is MessageCommand m) { var t = Clean(m.text); if (t.Length > 0) return t; }
                else if (c is IfCommand ic) { var r = FirstMessage(ic.thenBlock, depth+1); if (r == null) r = FirstMessage(ic.elseBlock, depth+1); if (r != null) return r; }
            }
            return null;
        }
        string DescribeCondition(Condition c)
        {
            try
            {
                string name = null;
                // Reflection reads an optional public field called "name"; condition types without
                // it are described by their type name alone, e.g. a type named FlagCondition
                // becomes "Flag".
                var nf = c.GetType().GetField("name");
                if (nf != null) name = nf.GetValue(c) as string;
                string kind = c.GetType().Name.Replace("Condition", "");
                return name == null ? kind : kind + " " + name;
            }
            catch { return "a story condition"; }
        }
        string LockedReason(HsInfo info)
        {
            // Returns null when the exit sits outside any if block, meaning it is treated as
            // always open.
            if (info.exitPath == null || info.exitPath.Count == 0) return null;
            try
            {
                foreach (var step in info.exitPath)
                {
                    // An if gate passes only when every condition passes; first records the first
                    // failing condition so it can be named.
                    bool gate = true;
                    Condition first = null;
                    foreach (var c in step.Key.conditions)
                    {
                        if (!c.Check(gm.dungeon)) { gate = false; first = c; break; }
                    }
                    // step.Value says which branch the exit lies in; a gate that currently agrees
                    // with it does not block, so the walk moves to the next enclosing if.
                    if (gate == step.Value) continue;
                    // The message shown is taken from the branch the game would actually run now,
                    // the opposite one from the exit's branch.
                    string msg = FirstMessage(step.Value ? step.Key.elseBlock : step.Key.thenBlock, 0);
                    if (msg != null) return "closed for now. Pressing Confirm says: " + msg;
                    return "closed for now, needs a story step (" + (first == null ? "condition" : DescribeCondition(first)) + ")";
                }
            }
            catch (Exception e) { LogOnce("LockedReason", e.Message); }
            return null;
        }
        void ScanDungeon(List<Ent> list)
        {
            DungeonInstance dungeon = gm.dungeon;
            foreach (var npc in dungeon.npcInstances)
            {
                if (npc == null || npc.def == null) continue;
                bool enemy = npc.def.category == NpcLibrary.NpcCategory.Enemy;
                bool marked = npc.mapDef != null && npc.mapDef.script != null;
                if (!enemy && !marked) continue;
                string nm = (enemy ? "Enemy " : "") + npc.def.name + (npc.mapDef != null && npc.mapDef.exclamation ? ", marked" : "");
                int c = TileCol(((IMovable)npc).pos.x), r = TileRow(((IMovable)npc).pos.y);
                AddEnt(list, enemy ? "enemies" : "people", nm, true, c, r, c, r);
            }
            foreach (var ch in dungeon.chestInstances)
            {
                if (ch == null || ch.mapDef == null || dungeon.IsChestOpen(ch)) continue;
                // Chest rows are negated tileY, so they share the row sign used by TileRow for
                // actors and hotspots.
                int c = ch.mapDef.tileX, r = -ch.mapDef.tileY;
                AddEnt(list, "chests", "Chest", true, c, r, c, r);
            }
            foreach (var h in dungeon.map.hotspots)
            {
                HsInfo info = GetInfo(h);
                string label = null, cat = null;
                // always stays false for hotspots, unlike people, enemies and chests, which pass
                // true.
                bool always = false;
                {
                    if (info.exitLabel != null)
                    {
                        label = info.exitLabel; cat = "exits";
                        string why = LockedReason(info);
                        if (why != null) label = label + ", " + why;
                        LogOnce("EXIT" + h.rect, "EXIT " + label + " rect " + h.rect);
                    }
                    else if (h.confirmRequired)
                    {
                        try { label = SpotLabel(h, info); }
                        catch (Exception e) { LogOnce("SpotLabel", e.ToString()); label = info.kind == null ? "Interactive spot" : info.kind; }
                        cat = "interactables";
                    }
                }
                if (label == null) continue;
                // xMax and yMax are exclusive edges, so 1 is subtracted before converting to a
                // tile; a rect 32 pixels wide starting at 0 spans columns TileCol(0) to
                // TileCol(31).
                int c0 = TileCol(h.rect.xMin), c1 = TileCol(h.rect.xMax - 1);
                int r1 = TileRow(h.rect.yMax - 1), r0 = TileRow(h.rect.yMin);
                AddEnt(list, cat, label, always, c0, r1, c1, r0);
                // Applies to the entry just added; a directionRequired of -1 means any facing
                // works, so no facing is recorded.
                if (h.confirmRequired && (int)h.directionRequired != -1) list[list.Count-1].face = h.directionRequired;
            }
        }
        void ScanWorld(List<Ent> list)
        {
            WorldMapInstance wm = gm.worldMap;
            // IsLocationVisible is looked up by name through reflection; if it is missing or
            // throws, every location counts as visible.
            MethodInfo visible = AccessTools.Method(typeof(WorldMapInstance), "IsLocationVisible");
            foreach (var loc in wm.def.locations)
            {
                if (loc.secret || loc.isMonster) continue;
                bool show = true;
                try { if (visible != null) show = (bool)visible.Invoke(wm, new object[] { loc }); } catch { }
                // Doors are listed even while not visible.
                if (!show && !loc.isDoor) continue;
                AddEnt(list, "exits", (loc.isDoor ? "Door to " : "") + loc.name, true, loc.tileX, loc.tileY, loc.tileX, loc.tileY);
            }
            foreach (var n in wm.npcInstances)
            {
                if (n.messageBlocks == null || n.messageBlocks.Count == 0) continue;
                AddEnt(list, "people", "Person", true, n.tile.x, n.tile.y, n.tile.x, n.tile.y);
            }
            {
                var gd = gm.gameData;
                if (gd.triceratopsMap == wm.path) AddEnt(list, "interactables", "Triceratops", false, gd.triceratopsTileX, gd.triceratopsTileY, gd.triceratopsTileX, gd.triceratopsTileY);
                if (gd.condorMap == wm.path) AddEnt(list, "interactables", "Condor", false, gd.condorTileX, gd.condorTileY, gd.condorTileX, gd.condorTileY);
                if (wm.def.exitMap != null)
                {
                    // Finds the map edge nearest the player's world-map tile. dl is the horizontal
                    // distance to the nearer left or right edge, dr the vertical distance to the
                    // nearer top or bottom edge.
                    int gx = gd.currentWorldMapTileX, gy = gd.currentWorldMapTileY, W = wm.def.sizeXTiles, H = wm.def.sizeYTiles;
                    int dl = Math.Min(gx, W - 1 - gx), dr = Math.Min(gy, H - 1 - gy);
                    int ex, ey;
                    // When the vertical edge is at least as close, the exit is placed straight
                    // above or below on row 0 or H-1. Example: W=20, H=10, player at (10,2): dl=9,
                    // dr=2, so the exit is at (10,0).
                    if (dl >= dr) { ex = gx; ey = (gy >= H - 1 - gy) ? H - 1 : 0; }
                    else { ex = (gx >= W - 1 - gx) ? W - 1 : 0; ey = gy; }
                    AddEnt(list, "exits", "Exit to world map at the edge", false, ex, ey, ex, ey);
                }
            }
        }
        void ResetFallback() { spokenText.Clear(); candText.Clear(); candTime.Clear(); }
        void Fallback()
        {
            var top = TopMenu();
            // Generic text scanning runs only when the watcher is forced or the top menu has no
            // dedicated describer; after more than 5 scan failures it stops for good.
            bool suppress = watcherForced || (top != null && !describedMenus.Contains(top.GetType().Name));
            if (!suppress || scanErrors > 5) return;
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer > 0f) return;
            // Scans at most about every 0.15 seconds of unscaled time, so it keeps running while
            // the game is paused.
            scanTimer = 0.15f;
            try
            {
                float now = Time.realtimeSinceStartup;
                int n = 0;
                foreach (var t in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>())
                {
                    if (t == null || !t.isActiveAndEnabled) continue;
                    if (!Visible(t, t.name)) continue;
                    // n counts how many lines have been spoken in this pass; Consider uses it to
                    // interrupt only for the first and to cap the rest.
                    n += Consider(t.GetInstanceID(), t.text, now, n, t.name);
                }
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>())
                {
                    if (t == null || !t.isActiveAndEnabled) continue;
                    if (!Visible(t, t.name)) continue;
                    n += Consider(t.GetInstanceID(), t.text, now, n, t.name);
                }
            }
            catch (Exception e) { scanErrors++; LogOnce("Fallback", e.ToString()); }
        }
        bool Visible(UnityEngine.UI.Graphic g, string name)
        {
            try
            {
                var c = g.canvas;
                if (c == null || !c.enabled) return false;
                var cr = g.canvasRenderer;
                // Any failure in these checks counts the text as visible, so a broken check never
                // hides text.
                if (cr.cull) return false;
                // Alpha at or below 0.01 on the element or its parents counts as hidden, which
                // covers faded-out panels.
                if (cr.GetInheritedAlpha() <= 0.01f || g.color.a <= 0.01f) return false;
                var r = g.rectTransform.rect;
                return r.width > 0.5f && r.height > 0.5f;
            }
            catch (Exception e) { LogOnce("Visible", e.Message); return true; }
        }
        // candidate promotion: only speak text that is stable for ~0.35s, never a per-character fragment
        int Consider(int id, string text, float now, int spokeSoFar, string name)
        {
            string cleaned = Clean(text);
            string settled;
            // Text already spoken unchanged is ignored, and any pending candidate for it is
            // dropped.
            if (spokenText.TryGetValue(id, out settled) && settled == cleaned) { candText.Remove(id); return 0; }
            string cand;
            if (!candText.TryGetValue(id, out cand) || cand != cleaned)
            {
                // A new or changed text starts its 0.35 second stability timer again, so text
                // being typed out character by character is never spoken half-way.
                candText[id] = cleaned; candTime[id] = now; return 0;
            }
            if (now - candTime[id] < 0.35f) return 0;
            spokenText[id] = cleaned; candText.Remove(id);
            // The spoken-text cache is cleared once it passes 3000 ids, which bounds memory,
            // though it may cause one repeat.
            if (spokenText.Count > 3000) spokenText.Clear();
            if (cleaned.Length < 2) return 0;
            bool digits = true;
            // Text made only of digits and number punctuation, such as "12/40" or "50%", is
            // treated as counters and left silent.
            foreach (char ch in cleaned) if (!char.IsDigit(ch) && ch != '/' && ch != ',' && ch != '.' && ch != ' ' && ch != '%' && ch != ':' && ch != '-' && ch != 'G' && ch != 'x') { digits = false; break; }
            if (digits) return 0;
            // At most 4 texts per pass are spoken; the rest are only logged.
            if (spokeSoFar >= 4) { Log("watch (not spoken, cap) " + name + ": " + cleaned); return 0; }
            Log("watch " + name + " stable: " + cleaned);
            Speak(cleaned, spokeSoFar == 0, "text:" + name);
            return 1;
        }

        // diagnostics each frame: controllers, held keys, busy state and the player tile
        void DiagTick()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                if (gm != null)
                {
                    int jc = Rewired.ReInput.controllers.joystickCount;
                    // The controller list is logged once at start and again whenever the joystick
                    // count changes.
                    if (!joyLogged || jc != lastJoyCount) { joyLogged = true; lastJoyCount = jc; LogControllers(); }
                    KeyLog();
                    // The keyboard map is checked once, the first time a player object exists.
                    if (!bindingsChecked && gm.player != null) { bindingsChecked = true; EnsureBindings(); }
                }
                if (now - joyT > 0.5f) { joyT = now; JoyNoise(); }
                DungeonInstance d = gm == null ? null : gm.dungeon;
                bool busy = d != null && (d.currentScript != null || gm.fader.IsFaded());
                if (d == null) { busySince = -1f; }
                else if (busy) { if (busySince < 0f) busySince = now; busyWasLong = now - busySince > 6f; }
                else
                {
                    if (busySince >= 0f && busyWasLong && !safeMode) Speak("You can move now", false, "ready");
                    busySince = -1f; busyWasLong = false;
                }
                int c, r; Direction f;
                if (PlayerTile(out c, out r, out f))
                {
                    if (c != lastLogC || r != lastLogR) { lastLogC = c; lastLogR = r; Log("MOVE tile x " + c + " y " + r + " facing " + f); }
                }
            }
            catch (Exception e) { LogOnce("DiagTick", e.ToString()); }
        }
        static void LogControllers()
        {
            try
            {
                Log("Rewired: joysticks=" + Rewired.ReInput.controllers.joystickCount + " keyboard=" + (Rewired.ReInput.controllers.Keyboard != null) + " mouse=" + (Rewired.ReInput.controllers.Mouse != null));
                foreach (var j in Rewired.ReInput.controllers.Joysticks)
                    Log("Rewired joystick id " + j.id + " '" + j.name + "' hw '" + j.hardwareIdentifier + "' axes " + j.axisCount + " buttons " + j.buttonCount + " enabled " + j.enabled + " assigned " + Rewired.ReInput.controllers.IsJoystickAssigned(j));
                var p0 = Rewired.ReInput.players.GetPlayer(0);
                Log("Rewired player0: joysticks " + p0.controllers.joystickCount + ", keyboard " + p0.controllers.hasKeyboard + ", mouse " + p0.controllers.hasMouse);
            }
            catch (Exception e) { LogOnce("LogControllers", e.ToString()); }
        }
        void EnsureBindings()
        {
            try
            {
                var map = gm.player.controllers.maps.GetMap(Rewired.ControllerType.Keyboard, 0, 0, 0);
                if (map == null) { Log("BINDINGS: keyboard map not found"); return; }
                var sb = new System.Text.StringBuilder("BINDINGS live keyboard map:");
                // The live keyboard map is logged in full before anything is added, showing the
                // state before the bindings are restored.
                foreach (var m in map.AllMaps) sb.Append(" [" + m.actionDescriptiveName + " " + m.axisContribution + " = " + m.keyCode + (m.enabled ? "" : " (disabled)") + "]");
                Log(sb.ToString());
                int added = 0;
                // Action 1 is the horizontal axis and action 2 the vertical axis, up being
                // positive; action 3 is confirm, bound to Enter.
                added += EnsureKey(map, 1, Rewired.Pole.Negative, KeyCode.LeftArrow);
                added += EnsureKey(map, 1, Rewired.Pole.Positive, KeyCode.RightArrow);
                added += EnsureKey(map, 2, Rewired.Pole.Positive, KeyCode.UpArrow);
                added += EnsureKey(map, 2, Rewired.Pole.Negative, KeyCode.DownArrow);
                added += EnsureKey(map, 3, Rewired.Pole.Positive, KeyCode.Return);
                Log("BINDINGS: arrows move, Enter confirms; added " + added + " missing binding(s)");
            }
            catch (Exception e) { LogOnce("EnsureBindings", e.ToString()); }
        }
        static int EnsureKey(Rewired.ControllerMap map, int actionId, Rewired.Pole pole, KeyCode key)
        {
            foreach (var m in map.AllMaps)
                if (m.actionId == actionId && m.keyCode == key && m.enabled) return 0;
            bool ok = map.CreateElementMap(actionId, pole, key, Rewired.ModifierKeyFlags.None);
            Log("BINDINGS: " + key + " was missing for action " + actionId + ", added=" + ok);
            return ok ? 1 : 0;
        }
        // diagnostics only: which keyboard keys are held right now (no names of normal typing, just named keys and modifiers)
        static string LogKeyName(string n)
        {
            // Only keys on the logKeys list are logged by name; any other key is logged as "(other
            // key)".
            if (n == null || !logKeys.Contains(n)) return "(other key)";
            return n;
        }
        void KeyLog()
        {
            try
            {
                var held = new List<string>();
                foreach (var kb in new Rewired.Controller[] { Rewired.ReInput.controllers.Keyboard })
                {
                    if (kb == null || !kb.GetAnyButton()) continue;
                    foreach (var info in kb.PollForAllButtons())
                        held.Add(LogKeyName(info.elementIdentifierName));
                }
                foreach (var j in Rewired.ReInput.controllers.Joysticks)
                    if (j.GetAnyButton()) foreach (var info in j.PollForAllButtons()) held.Add("pad:" + info.elementIdentifierName);
                held.Sort();
                string line = string.Join("+", held.ToArray());
                // Logs only when the set of held keys changes, and at most 600 times per session.
                if (line == lastKeyLog) return;
                lastKeyLog = line;
                if (keyLogCount++ < 600) Log("KEYS down: " + (line.Length > 0 ? line : "(none)"));
            }
            catch (Exception e) { LogOnce("KeyLog", e.ToString()); }
        }
        void JoyNoise()
        {
            try
            {
                foreach (var j in Rewired.ReInput.controllers.Joysticks)
                {
                    if (!j.enabled) continue;
                    for (int a = 0; a < j.axisCount; a++)
                    {
                        float v = j.GetAxisRaw(a);
                        // Axis readings above 0.25 in magnitude are logged, at most 80 times in
                        // all, to spot drifting or noisy sticks.
                        if (Mathf.Abs(v) > 0.25f && joyNoiseLogs < 80) { joyNoiseLogs++; Log("JOYSTICK activity: '" + j.name + "' axis " + a + " = " + v.ToString("0.00")); }
                    }
                }
            }
            catch (Exception e) { LogOnce("JoyNoise", e.ToString()); }
        }

        // delta in 16-pixel tiles; dyNorth counts north as positive
        static void TileDelta(ActorInstance from, ActorInstance to, out int dx, out int dyNorth)
        {
            // Positions are in pixels with y growing northward; with 16-pixel tiles, a gap of 40
            // pixels rounds to 3 tiles.
            dx = Mathf.RoundToInt((((IMovable)to).pos.x - ((IMovable)from).pos.x) / 16f);
            dyNorth = Mathf.RoundToInt((((IMovable)to).pos.y - ((IMovable)from).pos.y) / 16f);
        }
        static string RelNorth(int dx, int dyNorth)
        {
            if (dx == 0 && dyNorth == 0) return "right on you";
            var parts = new List<string>();
            if (dx != 0) parts.Add(System.Math.Abs(dx) + (dx > 0 ? " east" : " west"));
            if (dyNorth != 0) parts.Add(System.Math.Abs(dyNorth) + (dyNorth > 0 ? " north" : " south"));
            return string.Join(" ", parts.ToArray());
        }
        // the controlled character, only while that dungeon's own combat controller is running
        static CharacterInstance FightPlayer()
        {
            if (gm == null || gm.dungeon == null) return null;
            DungeonInstance d = gm.dungeon;
            if (d.combatController == null || !d.combatController.active) return null;
            return d.GetPlayerCharacter();
        }
        static bool Alive(ActorInstance a)
        {
            return a != null && a.hp > 0 && a.combatState != ActorInstance.CombatStates.Dead;
        }
        // chosen target, else the target of the spell being cast, else (if allowed) the nearest enemy
        static ActorInstance ResolveTarget(CharacterInstance p, bool allowNearest, out bool explicitTarget)
        {
            explicitTarget = false;
            ActorInstance t = p.fightTarget;
            // The spell target is used only when the chosen fight target is missing or dead and a
            // spell is being cast.
            if (!Alive(t) && p.currentSpell != null) t = p.target;
            if (Alive(t)) { explicitTarget = true; return t; }
            if (!allowNearest) return null;
            CombatController cc = gm.dungeon.combatController;
            ActorInstance best = null;
            float bd = float.MaxValue;
            foreach (var npc in cc.npcs)
            {
                if (!Alive(npc)) continue;
                float d = Vector2.Distance(((IMovable)npc).pos, ((IMovable)p).pos);
                if (d < bd) { bd = d; best = npc; }
            }
            return best;
        }
        static bool InReach(CharacterInstance p, ActorInstance t)
        {
            try
            {
                Spell s = p.autocast;
                // Anything other than a Near autocast, or a missing or self target, counts as in
                // reach.
                if (s == null || t == null || t == p || s.range != Spell.Ranges.Near) return true;
                int buf = Math.Max(p.GetCombatTileBuffer(), t.GetCombatTileBuffer());
                Vector2Int pt = Util.ToCombatTile(((IMovable)p).pos), tt = Util.ToCombatTile(((IMovable)t).pos);
                // In reach when within buffer+1 combat tiles on both axes, or else within
                // (buffer+2)*16 pixels in a straight line; with a buffer of 1 that is 2 tiles or
                // 48 pixels.
                if (Math.Abs(pt.x - tt.x) <= buf + 1 && Math.Abs(pt.y - tt.y) <= buf + 1) return true;
                return Vector2.Distance(((IMovable)p).pos, ((IMovable)t).pos) <= (buf + 2) * 16f;
            }
            catch { return true; }
        }
        static string TargetRelPart(ActorInstance a)
        {
            try
            {
                CharacterInstance p = FightPlayer();
                if (p == null || a == null) return string.Empty;
                if (a == p) return ", you";
                int dx, dy; TileDelta(p, a, out dx, out dy);
                return ", " + RelNorth(dx, dy);
            }
            catch { return string.Empty; }
        }
        static string TargetLine(CharacterInstance p, ActorInstance t, bool withRange)
        {
            int dx, dy; TileDelta(p, t, out dx, out dy);
            string s = t.GetCombatName() + ", " + RelNorth(dx, dy) + ", HP " + t.hp + " of " + t.GetMaxHP();
            if (withRange && t is NpcInstance && !InReach(p, t)) s += ", out of range";
            return s;
        }
        void DoTarget()
        {
            try
            {
                CharacterInstance p = FightPlayer();
                if (p == null) { Speak("Not in a fight", true, "target"); return; }
                bool explicitT;
                ActorInstance t = ResolveTarget(p, true, out explicitT);
                if (t == null) { Speak("No enemies left", true, "target"); return; }
                int dx, dy; TileDelta(p, t, out dx, out dy);
                Log("TARGET calc: player " + ((IMovable)p).pos + " target " + ((IMovable)t).pos + " -> dx " + dx + " dyNorth " + dy);
                Speak((explicitT ? "" : "No target chosen. Nearest enemy: ") + TargetLine(p, t, true), true, "target");
            }
            catch (Exception e) { LogOnce("DoTarget", e.ToString()); }
        }
        void DoEnemies()
        {
            try
            {
                CharacterInstance p = FightPlayer();
                if (p == null) { Speak("Not in a fight", true, "target"); return; }
                var list = new List<NpcInstance>();
                foreach (var npc in gm.dungeon.combatController.npcs) if (Alive(npc)) list.Add(npc);
                if (list.Count == 0) { Speak("No enemies left", true, "target"); return; }
                list.Sort((a, b) => Vector2.Distance(((IMovable)a).pos, ((IMovable)p).pos).CompareTo(Vector2.Distance(((IMovable)b).pos, ((IMovable)p).pos)));
                bool ex;
                ActorInstance cur = ResolveTarget(p, false, out ex);
                var sb = new System.Text.StringBuilder();
                sb.Append(list.Count + (list.Count == 1 ? " enemy. " : " enemies, nearest first. "));
                for (int i = 0; i < list.Count; i++)
                {
                    int dx, dy; TileDelta(p, list[i], out dx, out dy);
                    sb.Append((i + 1) + ", " + list[i].GetCombatName() + ", " + RelNorth(dx, dy) + ", HP " + list[i].hp + " of " + list[i].GetMaxHP());
                    if (list[i] == cur) sb.Append(", your target");
                    sb.Append(". ");
                }
                Speak(sb.ToString(), true, "target");
            }
            catch (Exception e) { LogOnce("DoEnemies", e.ToString()); }
        }
        void TargetTick()
        {
            try
            {
                CharacterInstance p = FightPlayer();
                // Leaving combat resets the state so the first target in the next fight is
                // announced as a change.
                if (p == null) { tgtLast = null; tgtPlayerLast = null; tgtHadExplicit = false; tgtInReachSpoken = true; tgtInReachPending = true; return; }
                float now = Time.realtimeSinceStartup;
                // Announcements happen only during player input, so targets picked by the game
                // during other phases are not spoken.
                if (gm.dungeon.combatController.state != CombatController.States.PlayerTurnInput) return;
                bool ex;
                ActorInstance t = ResolveTarget(p, false, out ex);
                // Switching the controlled character forgets the previous target, so the new
                // character's target gets announced.
                if (p != tgtPlayerLast)
                {
                    tgtPlayerLast = p;
                    tgtLast = null;
                    tgtHadExplicit = false;
                    Log("TARGET controlled character " + p.GetCombatName());
                }
                if (t != tgtLast)
                {
                    ActorInstance prev = tgtLast;
                    tgtLast = t;
                    Log("TARGET changed: " + (prev == null ? "none" : prev.GetCombatName()) + " -> " + (t == null ? "none" : t.GetCombatName()));
                    tgtInReachSpoken = true; tgtInReachPending = true;
                    if (t != null && Sfx.speakTargets && gm.dungeon.combatController.state == CombatController.States.PlayerTurnInput)
                    {
                        tgtHadExplicit = true; tgtLastChangeSpeak = now;
                        Speak("Target: " + TargetLine(p, t, true), false, "target");
                        // The reach state is taken from this moment, so the range watcher below
                        // speaks only changes that come later.
                        tgtInReachSpoken = InReach(p, t) || !(t is NpcInstance);
                        tgtInReachPending = tgtInReachSpoken;
                    }
                    else if (t == null && tgtHadExplicit && prev != null && Sfx.speakTargets && gm.dungeon.combatController.state == CombatController.States.PlayerTurnInput)
                    {
                        tgtHadExplicit = false;
                        // "No target" is spoken only after a target was announced, and names the
                        // enemy when it died.
                        Speak(!Alive(prev) ? prev.GetCombatName() + " defeated. No target" : "No target", false, "target");
                    }
                    else if (t != null)
                    {
                        tgtInReachSpoken = InReach(p, t);
                        tgtInReachPending = tgtInReachSpoken;
                    }
                }
                if (t != null && t is NpcInstance && Sfx.speakTargets && gm.dungeon.combatController.state == CombatController.States.PlayerTurnInput)
                {
                    bool inR = InReach(p, t);
                    // A reach change must hold for 0.5 seconds, and range lines are at least 1.5
                    // seconds apart, so jittery movement does not flood speech.
                    if (inR != tgtInReachPending) { tgtInReachPending = inR; tgtPendingSince = now; }
                    else if (inR != tgtInReachSpoken && now - tgtPendingSince > 0.5f && now - tgtLastRangeSpeak > 1.5f)
                    {
                        tgtInReachSpoken = inR; tgtLastRangeSpeak = now;
                        int dx, dy; TileDelta(p, t, out dx, out dy);
                        Speak(inR ? t.GetCombatName() + " in range" : t.GetCombatName() + " out of range, " + RelNorth(dx, dy), false, "target");
                    }
                }
                BeaconTick(p, now);
            }
            catch (Exception e) { LogOnce("TargetTick", e.ToString()); }
        }
    }
}
