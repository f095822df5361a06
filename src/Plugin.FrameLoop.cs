/*
 * Runs the plugin's per-frame work and builds descriptive labels for map hotspots. Update keeps
 * retrying to find the GameMaster, then runs the update and setting ticks and the hotkeys. Only
 * when safe mode is off and the window has focus does it poll menus and the world and run the
 * walking, combat, retreat, step, diagnostic and driver ticks, in that order. LateUpdate runs
 * Fallback under the same guards. SpotLabel reads gm.dungeon, so it needs the GameMaster to have
 * been found already.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Rewired;

namespace GeoMythicaAccess
{
    public partial class Plugin : BaseUnityPlugin
    {
        void Update()
        {
            try
            {
                if (gm == null)
                {
                    // The search is throttled to once per second. It uses unscaled time, so it
                    // keeps counting even when the game's time scale is zero.
                    gmSearch -= Time.unscaledDeltaTime;
                    if (gmSearch <= 0f)
                    {
                        gmSearch = 1f;
                        gm = UnityEngine.Object.FindObjectOfType<GameMaster>();
                        if (gm != null)
                        {
                            Log("GameMaster found");
                        }
                    }
                }
                UpdTick();
                SetTick();
                // Hotkeys still run in safe mode, because the safeMode return comes after this
                // line. They are held off only while UpdAsking or SetBlocking is set.
                if (!UpdAsking && !SetBlocking) Hotkeys();
                if (safeMode) return;
                // Losing focus stops any active walk and skips every later tick for this frame.
                if (!Application.isFocused)
                {
                    if (walk != null) StopWalk("Stopped", false);
                    return;
                }
                PollMenus();
                PollWorld();
                TargetTick();
                if (ttWatch != null)
                {
                    // The watched buff counts as ended once its target is gone or the target's
                    // buff list no longer holds it. Clearing ttWatch makes the duration log only
                    // once.
                    if (ttWatch.target == null || !ttWatch.target.buffInstances.Contains(ttWatch))
                    {
                        Log("TEST DRIVER trashtalk: buff ended after " + (Time.time - ttWatchStart).ToString("0.00") +
                            " s game time (easy " + Sfx.easyOn + ")");
                        ttWatch = null;
                    }
                }
                WalkTick();
                CombatWalkTick();
                AllyRetreatTick();
                StepTick();
                DiagTick();
                DriverTick();
            }
            catch (Exception e)
            {
                // An exception ends this frame's work at that point, so the ticks after the one
                // that threw are skipped for this frame.
                LogOnce("Update", e.ToString());
            }
        }
        void LateUpdate()
        {
            // Unity calls LateUpdate after every Update of the frame, so Fallback sees the state
            // that this frame's ticks left behind.
            try { if (!safeMode && Application.isFocused) Fallback(); } catch (Exception e) { LogOnce("LateUpdate", e.ToString()); }
        }

        /// <summary>
        /// The label starts from info.kind or from the first specific obstacle tile near the spot.
        /// A sparkle note, a short script message and any items found are then added to it.
        /// </summary>
        string SpotLabel(DungeonMap.Hotspot h, HsInfo info)
        {
            DungeonInstance dungeon = gm.dungeon;
            // Tiles are 16 units wide and rows count downward while y grows upward. Using xMax - 1
            // and yMax - 1 keeps a rect that ends on a tile edge from spilling into the next tile.
            int c0 = TileCol(h.rect.xMin), c1 = TileCol(h.rect.xMax - 1);
            int r0 = TileRow(h.rect.yMax - 1), r1 = TileRow(h.rect.yMin);
            string floorText = null;
            int oc0 = int.MaxValue; int oc1 = int.MinValue;
            int or0 = int.MaxValue; int or1 = int.MinValue;
            for (int c = c0; c <= c1; c++)
            {
                for (int r = r0; r <= r1; r++)
                {
                    // A tile is counted as occupied only when the rect covers at least half of it
                    // on both axes. For example, a rect from x 20 to 40 gives ox = 12 for tile 1
                    // (16 to 32) and ox = 8 for tile 2, so both columns count.
                    float ox = Mathf.Min(h.rect.xMax, c * 16 + 16) - Mathf.Max(h.rect.xMin, c * 16);
                    float oy = Mathf.Min(h.rect.yMax, -r * 16) - Mathf.Max(h.rect.yMin, -r * 16 - 16);
                    if (ox < 8f || oy < 8f) continue;
                    oc0 = Math.Min(oc0, c); oc1 = Math.Max(oc1, c);
                    or0 = Math.Min(or0, r); or1 = Math.Max(or1, r);
                }
            }
            // If no tile is at least half covered, the whole touched span is used instead.
            if (oc0 == int.MaxValue) { oc0 = c0; oc1 = c1; or0 = r0; or1 = r1; }
            List<int[]> cand = new List<int[]>();
            Dictionary<int, float> ovl = new Dictionary<int, float>();
            // The candidates include a one-tile ring around the span, so the tile the player
            // stands on can be found.
            for (int tc = c0 - 1; tc <= c1 + 1; tc++)
            {
                for (int tr = r0 - 1; tr <= r1 + 1; tr++)
                {
                    float ox = Mathf.Min(h.rect.xMax, tc * 16 + 16) - Mathf.Max(h.rect.xMin, tc * 16);
                    float oy = Mathf.Min(h.rect.yMax, -tr * 16) - Mathf.Max(h.rect.yMin, -tr * 16 - 16);
                    float tileOverlap = (ox > 0 && oy > 0) ? ox * oy : 0f;
                    // The entry tile lies just outside the occupied block on the side the player
                    // approaches from. For North, that is the row below or1.
                    bool onEntry = h.directionRequired == Direction.North && tr == or1 + 1 && tc >= oc0 && tc <= oc1
                        || h.directionRequired == Direction.South && tr == or0 - 1 && tc >= oc0 && tc <= oc1
                        || h.directionRequired == Direction.West && tc == oc1 + 1 && tr >= or0 && tr <= or1
                        || h.directionRequired == Direction.East && tc == oc0 - 1 && tr >= or0 && tr <= or1;
                    // The 1,000,000 bonus is far larger than a tile's maximum overlap of 256. This
                    // puts entry tiles first, then tiles by how much of them is covered.
                    ovl[tc * 1000 + tr] = tileOverlap + (onEntry ? 1000000f : 0f);
                    cand.Add(new int[] { tc, tr });
                }
            }
            // Ties are broken by the Manhattan distance, in tiles, from the centre of the span.
            Vector2 center = new Vector2((c0 + c1) / 2f, (r0 + r1) / 2f);
            cand.Sort((a, b) =>
            {
                int cmp = ovl[b[0] * 1000 + b[1]].CompareTo(ovl[a[0] * 1000 + a[1]]);
                if (cmp != 0) return cmp;
                float da = Mathf.Abs(a[0] - center.x) + Mathf.Abs(a[1] - center.y);
                float db = Mathf.Abs(b[0] - center.x) + Mathf.Abs(b[1] - center.y);
                return da.CompareTo(db);
            });
            foreach (int[] p in cand)
            {
                // Ring tiles at the map edge can fall outside the grid, so they are skipped.
                if (p[0] < 0 || p[1] < 0 || p[0] >= dungeon.map.sizeXTiles || p[1] >= dungeon.map.sizeYTiles) continue;
                // Only tiles marked as an obstacle on some layer can name the spot. Generic wall
                // or obstacle names are passed over in favour of a more specific one.
                if (!dungeon.map.tileObstacles[p[0]][p[1]] && !dungeon.map.tileTopObstacles[p[0]][p[1]] &&
                    !dungeon.map.tileBottomObstacles[p[0]][p[1]]) continue;
                string tileName = FriendlyTile(dungeon.map.tileSprites[p[0]][p[1]]);
                if (tileName == "wall" || tileName == "obstacle") continue;
                floorText = tileName;
                break;
            }
            string label = info.kind ?? ((floorText == null) ? "Interactive spot" : char.ToUpperInvariant(floorText[0]) + floorText.Substring(1));
            bool sparkle = false;
            // A spot is called sparkling only if it is the nearest plain confirm-required hotspot
            // to some Sparkle NPC. Nearest here means a Manhattan distance under 4 tiles, and
            // spots with an exit, a bed or a kind are left out.
            foreach (NpcInstance n in dungeon.npcInstances)
            {
                if (n == null || n.def == null || n.def.name != "Sparkle") continue;
                int nc = TileCol(n.pos.x), nr = TileRow(n.pos.y);
                DungeonMap.Hotspot best = null; float bestDist = 4f;
                foreach (DungeonMap.Hotspot sp in dungeon.map.hotspots)
                {
                    if (!sp.confirmRequired) continue;
                    HsInfo sinfo = GetInfo(sp);
                    if (sinfo.exitLabel != null || sinfo.bed || sinfo.kind != null) continue;
                    int sc0 = TileCol(sp.rect.xMin), sc1 = TileCol(sp.rect.xMax - 1);
                    int sr0 = TileRow(sp.rect.yMax - 1), sr1 = TileRow(sp.rect.yMin);
                    float d = Mathf.Abs(nc - (sc0 + sc1) / 2f) + Mathf.Abs(nr - (sr0 + sr1) / 2f);
                    if (d < bestDist) { bestDist = d; best = sp; }
                }
                if (ReferenceEquals(best, h)) { sparkle = true; break; }
            }
            if (sparkle) label += ", sparkling";
            string message = info.kind == null ? FirstMessage(h.script, 0) : null;
            // Messages that start like a speaker tag are left out. Such a tag is an uppercase name
            // of 2 to 25 characters before a colon, as in "GUARD:".
            if (message != null && message.Length <= 90 && !Regex.IsMatch(message, "^[A-Z][A-Z' .]{1,24}:")) label += ". " + message.TrimEnd();
            // Search the script for items. Failure here must not eat the label.
            List<string> foundItems = new List<string>();
            try { FindItems(h.script, foundItems, 0, new List<KeyValuePair<IfCommand, bool>>()); }
            catch (Exception e) { LogOnce("FindItems", e.Message); }
            if (foundItems.Count > 0) label = JoinSentences(label, "Has an item: " + string.Join(", ", foundItems.ToArray()));
            return label;
        }

        // Test driver: if autotest.txt exists in the plugin folder, its lines are loaded as driver commands.
        void LoadDriver()
        {
            string p = Path.Combine(pluginDir, "autotest.txt");
            // With no file present, driverLines is left as it was.
            if (!File.Exists(p)) return;
            driverLines = new List<string>(File.ReadAllLines(p));
            Log("TEST DRIVER: autotest.txt found, " + driverLines.Count + " lines");
        }
    }
}
