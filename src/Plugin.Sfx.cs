/*
 * Loads WAV clips from a sounds folder and plays them through a small rotating pool of 2D audio
 * sources, with on/off and volume settings kept in an audio.cfg file beside it. Three plain data
 * holders sit alongside it: an entity found by the dungeon scan, an auto-travel walk in progress,
 * and the info shown for an exit. Init has to run before anything plays: it sets the config path,
 * reads the config (or writes one with defaults), decodes every WAV into a clip keyed by its
 * lowercased file name, and then builds the sources. Play refuses to do anything until at least
 * one clip has loaded. Step builds footstep clip names on top of Play. SaveCfg writes every
 * setting back from the static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Aberialmyth.Dungeons;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace GeoMythicaAccess
{
    public partial class Plugin
    {
        // ---------- dungeon entity scan ----------

        class Ent
        {
            public string label;   // "runner, 3 tiles ahead and 1 left"
            public string cat;     // Chests, Enemies, People, Exits, Interactables
            public string key;     // stable identity across scans
            /// <summary>
            /// Four tile coordinates describe the entity's footprint; a 1x1 entity and a 2x2 one
            /// differ only in how far the second pair sits from the first.
            /// </summary>
            public int c0, r0, c1, r1; // tile rect (1x1, or 2x2 for big enemies)
            public bool solid;     // blocks movement (people, chests, interactables)
            public Direction face = Direction.None; // exits: which wall they're in
        }

        // ---------- dungeon auto-travel ----------

        class Walk
        {
            public List<Vector2Int> path;  // the route, current tile at [0]
            public int idx;                // cell we're heading for
            public Ent target;             // re-found each scan by key
            public bool world;             // overworld walk via the Character itself
            public object mapRef;          // world: its scan-time map (swaps orphan CurrentRoute entries)
            public string label;
            public Vector2 lastPos;        // stuck detection: player mover pos
            public float lastMoveT;
            public float startT;
            public int repaths;
            public bool solid;             // target tile is blocked (npc, box, torch)
            public HashSet<int> ignoreKeys = new HashSet<int>();
            public float bumpUntil;        // the closing nudge toward a solid target ends at this time
            public Vector2 bump;           // nudge direction (-1/0/1 per axis), fed to the move axes
            public bool bumping;           // the closing nudge is being pushed
        }

        // ---------- exit info sheet ----------

        class HsInfo
        {
            public string exitLabel;       // "north door", "down stairs"
            public string kind;            // "door", "stairs"
            public List<KeyValuePair<IfCommand, bool>> exitPath;
            public string exitKind;        // "D" dungeon, "W" world map
            public string exitTo;          // the path the exit leads to
            public bool bed;               // show the rest-at hint, once per level
        }

        // ---------- simple scene sounds (WAV files from sounds/) ----------

        static class Sfx
        {
            public static bool stepsOn = true, bumpsOn = true, speakBumps = true, beaconOn = true, speakTargets = true, beaconNearest = true;
            public static float master = 0.8f;   // all SFX, multiplied into every clip
            public static float stepVol = 0.5f;
            public static float bumpVol = 0.9f;
            public static float beaconVol = 0.45f;
            public static bool hitOn = true;
            public static float hitVol = 0.7f;
            public static bool escortOn = true;
            public static float escortVol = 0.6f;
            public static float escortRange = 5f; // tiles
            public static int escortPlayed;
            public static bool combatWalkOn = true, tWalkOn = false, combatWalkChain = true;
            // Easier fights: enemy speed and damage taken are multiplied, enemy attack gaps and
            // the Trash Talk buff are lengthened by these factors.
            public static bool easyOn = false;
            public static float easySpeed = 0.6f, easyDamage = 0.5f, easyAttack = 2f, easyTaunt = 2f;
            public static bool allyRetreat = true, speakSkills = true;
            /// <summary>
            /// Keyed by the file name without extension, lowercased, so callers of Play and Has
            /// must pass lowercase names; a second file whose name lowercases to the same key
            /// replaces the first.
            /// </summary>
            static Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
            public static bool ready;
            public static int beaconsPlayed;
            public static int played;
            /// <summary>
            /// Filled once in Init and then used in turn through next; it stays null if the sounds
            /// folder is missing, which keeps Play returning false.
            /// </summary>
            static AudioSource[] srcs;
            /// <summary>
            /// next is the index of the source the next Play will use; only the low bit of stepAlt
            /// matters, and it picks the _1 or _2 footstep variant.
            /// </summary>
            static int next, stepAlt;
            public static int loaded, failed;
            static string cfgPath;

            public static void Init(string dir)
            {
                try
                {
                    // The path has to be set before LoadCfg, because both LoadCfg and the later
                    // SaveCfg calls write to or read from it.
                    cfgPath = Path.Combine(dir, "audio.cfg");
                    LoadCfg();
                    string sub = Path.Combine(dir, "sounds");
                    // Returning here leaves srcs null and ready false, so every later Play quietly
                    // returns false.
                    if (!Directory.Exists(sub)) { Log("SFX sounds folder missing: " + sub); return; }
                    foreach (string path in Directory.GetFiles(sub, "*.wav"))
                    {
                        string nm = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                        try
                        {
                            AudioClip clip = LoadWav(path, nm);
                            // A null result means LoadWav rejected the format rather than
                            // throwing; either way the file counts as failed and gets no key.
                            if (clip == null) { failed++; Log("SFX load failed (format): " + path); continue; }
                            clips[nm] = clip;
                            loaded++;
                        }
                        catch (Exception e) { failed++; Log("SFX load failed: " + path + " " + e.Message); }
                    }
                    // bypass every Unity audio effect so the clip plays exactly as loaded:
                    // effects (the reverb zone in the hall) caused that vowel-style FM hum
                    GameObject go = new GameObject("GMA_Audio");
                    // The audio object has to outlive scene changes, because the sources are
                    // created only once.
                    DontDestroyOnLoad(go);
                    // Play rotates through these four in turn, so the pan and pitch set for a new
                    // sound change only the source that was used four plays earlier.
                    srcs = new AudioSource[4];
                    for (int i = 0; i < srcs.Length; i++)
                    {
                        AudioSource s = go.AddComponent<AudioSource>();
                        // A spatialBlend of 0 makes each source fully 2D, so panStereo alone
                        // decides left or right, whatever the listener's position.
                        s.playOnAwake = false; s.spatialBlend = 0f; s.loop = false; s.volume = 1f;
                        s.bypassEffects = true; s.bypassListenerEffects = true; s.bypassReverbZones = true;
                        srcs[i] = s;
                    }
                    // A folder that holds only bad or no WAV files still builds the sources, but
                    // Play stays disabled.
                    ready = loaded > 0;
                    Log("SFX loaded " + loaded + " clips, " + failed + " failed, from " + sub + "; output "
                        + AudioSettings.outputSampleRate + " Hz; master " + master.ToString("0.00") + " steps " + stepVol.ToString("0.00") + " bumps " + bumpVol.ToString("0.00")
                        + "; footsteps " + stepsOn + " bumps " + bumpsOn + " speak " + speakBumps
                        + "; beacon " + beaconOn + " vol " + beaconVol.ToString("0.00") + " speakTargets " + speakTargets
                        + " nearestFallback " + beaconNearest
                        + "; beacon clips " + (clips.ContainsKey("beacon") && clips.ContainsKey("beacon_near")));
                }
                catch (Exception e) { Log("SFX init error " + e); }
            }

            static AudioClip LoadWav(string path, string name)
            {
                byte[] b = File.ReadAllBytes(path);
                // 44 bytes is the smallest canonical WAV header; anything shorter, or without the
                // RIFF tag, is rejected before parsing.
                if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
                // Position 12 skips the RIFF tag, the overall size and the WAVE tag. The defaults
                // stand in for a missing fmt chunk, and they already pass the 16-bit PCM check.
                int pos = 12, ch = 1, rate = 22050, bits = 16, fmt = 1, dataPos = -1, dataLen = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                    int len = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                    if (id == "fmt ")
                    {
                        fmt = BitConverter.ToInt16(b, body);
                        ch = BitConverter.ToInt16(b, body + 2);
                        rate = BitConverter.ToInt32(b, body + 4);
                        // Offset 14 in the fmt body lies past the format, channels, rate, byte
                        // rate and block align fields, which is where bits per sample is stored.
                        bits = BitConverter.ToInt16(b, body + 14);
                    }
                    else if (id == "data")
                    {
                        dataPos = body;
                        // The length is clamped to the bytes actually present, so a truncated file
                        // decodes only what is there.
                        dataLen = Math.Min(len, b.Length - body);
                        break;
                    }
                    // An odd-length chunk carries one padding byte; for example, with len 7 the
                    // next chunk starts at body + 8.
                    pos = body + len + (len & 1); // chunks are word-aligned
                }
                // Only 16-bit integer PCM in mono or stereo is turned into a clip.
                if (dataPos < 0 || bits != 16 || fmt != 1 || ch < 1 || ch > 2) return null;
                int n = dataLen / 2;
                float[] s = new float[n];
                // Each little-endian 16-bit sample is scaled into the -1..1 range Unity expects;
                // for example, -32768 becomes -1.0 and 16384 becomes 0.5.
                for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(b, dataPos + 2 * i) / 32768f;
                // The samples are interleaved, so the length in frames is the sample count divided
                // by the channel count; for example, 1000 data bytes in stereo give 500 samples
                // and 250 frames.
                AudioClip clip = AudioClip.Create(name, n / ch, ch, rate, false);
                clip.SetData(s, 0);
                return clip;
            }

            static bool Flag(string v)
            {
                v = v.Trim().ToLowerInvariant();
                // Any value outside these four words, including a misspelling, turns the setting
                // off rather than keeping its default.
                return v == "1" || v == "on" || v == "true" || v == "yes";
            }
            static float Vol(string v, float def)
            {
                float f;
                // Out-of-range numbers are clamped and unparseable ones keep the default; for
                // example, "1.5" gives 1 and "loud" keeps def.
                return float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? Mathf.Clamp01(f) : def;
            }
            // A factor read the same way, clamped to the range the settings menu steps through.
            static float Factor(string v, float def, float lo, float hi)
            {
                float f;
                // For example, easy_enemy_speed=0.1 is raised to the lower bound 0.2, while
                // easy_attack_slower=9 is cut to 4.
                return float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? Mathf.Clamp(f, lo, hi) : def;
            }
            // plain key=value: comment lines start with #; missing file or bad lines keep defaults
            static void LoadCfg()
            {
                try
                {
                    // A missing file is created at once from the current defaults, so there is
                    // always a file to edit.
                    if (!File.Exists(cfgPath)) { SaveCfg(); return; }
                    foreach (string raw in File.ReadAllLines(cfgPath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        // eq < 1 skips lines that have no '=' at all and lines that start with
                        // '=', which would have an empty key.
                        if (eq < 1) continue;
                        // Only the key is lowercased here; the value keeps its spacing, because
                        // Vol, Factor and Flag trim it themselves. Unknown keys are ignored, and
                        // when a key appears twice the later line wins.
                        string key = line.Substring(0, eq).Trim().ToLowerInvariant(), val = line.Substring(eq + 1);
                        if (key == "master_volume") master = Vol(val, master);
                        else if (key == "footstep_volume") stepVol = Vol(val, stepVol);
                        else if (key == "bump_volume") bumpVol = Vol(val, bumpVol);
                        else if (key == "footsteps") stepsOn = Flag(val);
                        else if (key == "bump_sounds") bumpsOn = Flag(val);
                        else if (key == "speak_bumps") speakBumps = Flag(val);
                        else if (key == "target_beacon") beaconOn = Flag(val);
                        else if (key == "beacon_volume") beaconVol = Vol(val, beaconVol);
                        else if (key == "speak_targets") speakTargets = Flag(val);
                        else if (key == "beacon_nearest_if_no_target") beaconNearest = Flag(val);
                        else if (key == "hit_sounds") hitOn = Flag(val);
                        else if (key == "hit_volume") hitVol = Vol(val, hitVol);
                        else if (key == "protect_ally_warning") escortOn = Flag(val);
                        else if (key == "protect_warning_volume") escortVol = Vol(val, escortVol);
                        else if (key == "t_walks_to_target") tWalkOn = Flag(val);
                        else if (key == "combat_auto_walk") combatWalkOn = Flag(val);
                        else if (key == "walk_to_next_enemy") combatWalkChain = Flag(val);
                        else if (key == "skill_speech") speakSkills = Flag(val);
                        else if (key == "easier_fights") easyOn = Flag(val);
                        else if (key == "ally_retreat") allyRetreat = Flag(val);
                        else if (key == "easy_enemy_speed") easySpeed = Factor(val, easySpeed, 0.2f, 1f);
                        else if (key == "easy_damage_taken") easyDamage = Vol(val, easyDamage);
                        else if (key == "easy_attack_slower") easyAttack = Factor(val, easyAttack, 1f, 4f);
                        else if (key == "easy_trash_talk_length") easyTaunt = Factor(val, easyTaunt, 1f, 5f);
                    }
                }
                catch (Exception e) { Log("SFX cfg read error " + e.Message); }
            }
            public static void SaveCfg()
            {
                try
                {
                    // The invariant culture keeps the decimal point a '.', matching the invariant
                    // parse in LoadCfg, so the saved values read back unchanged.
                    CultureInfo c = CultureInfo.InvariantCulture;
                    // The whole file is rebuilt from the current fields, so hand-written comments
                    // and unknown keys in it are replaced. Flags are written as on/off, which Flag
                    // reads back as true/false.
                    File.WriteAllText(cfgPath,
                        "# Geo Mythica Access sound settings. Volumes are 0.0 to 1.0. Changes made with F6 to F9 in the game are saved here too.\r\n" +
                        "master_volume=" + master.ToString("0.00", c) + "\r\n" +
                        "footstep_volume=" + stepVol.ToString("0.00", c) + "\r\n" +
                        "bump_volume=" + bumpVol.ToString("0.00", c) + "\r\n" +
                        "footsteps=" + (stepsOn ? "on" : "off") + "\r\n" +
                        "bump_sounds=" + (bumpsOn ? "on" : "off") + "\r\n" +
                        "speak_bumps=" + (speakBumps ? "on" : "off") + "\r\n" +
                        "# Fights (run 2e): target_beacon = repeating panned blip toward your target (pitch higher = target is north, lower = south; faster when closer).\r\n" +
                        "target_beacon=" + (beaconOn ? "on" : "off") + "\r\n" +
                        "beacon_volume=" + beaconVol.ToString("0.00", c) + "\r\n" +
                        "speak_targets=" + (speakTargets ? "on" : "off") + "\r\n" +
                        "beacon_nearest_if_no_target=" + (beaconNearest ? "on" : "off") + "\r\n" +
                        "hit_sounds=" + (hitOn ? "on" : "off") + "\r\n" +
                        "hit_volume=" + hitVol.ToString("0.00", c) + "\r\n" +
                        "protect_ally_warning=" + (escortOn ? "on" : "off") + "\r\n" +
                        "protect_warning_volume=" + escortVol.ToString("0.00", c) + "\r\n" +
                        "t_walks_to_target=" + (tWalkOn ? "on" : "off") + "\r\n" +
                        "combat_auto_walk=" + (combatWalkOn ? "on" : "off") + "\r\n" +
                        "walk_to_next_enemy=" + (combatWalkChain ? "on" : "off") + "\r\n" +
                        "skill_speech=" + (speakSkills ? "on" : "off") + "\r\n" +
                        "# Easier fights: enemy speed and damage taken are multiplied, enemy attack gaps and Trash Talk are lengthened by these.\r\n" +
                        "easier_fights=" + (easyOn ? "on" : "off") + "\r\n" +
                        "ally_retreat=" + (allyRetreat ? "on" : "off") + "\r\n" +
                        "easy_enemy_speed=" + easySpeed.ToString("0.00", c) + "\r\n" +
                        "easy_damage_taken=" + easyDamage.ToString("0.00", c) + "\r\n" +
                        "easy_attack_slower=" + easyAttack.ToString("0.00", c) + "\r\n" +
                        "easy_trash_talk_length=" + easyTaunt.ToString("0.00", c) + "\r\n");
                }
                catch (Exception e) { Log("SFX cfg write error " + e.Message); }
            }

            // pan -1 left, +1 right; pitch 1 normal. vol is this sound's level 0..1 before the master slider
            public static bool Play(string name, float vol, float pan, float pitch)
            {
                if (!ready || srcs == null) return false;
                AudioClip clip;
                // LogOnce is keyed per clip name, so a missing clip is reported once instead of on
                // every call.
                if (!clips.TryGetValue(name, out clip)) { LogOnce("sfxmissing" + name, "SFX clip not loaded: " + name); return false; }
                // This takes the current source and advances the index round-robin: 0, 1, 2, 3,
                // then 0 again.
                AudioSource s = srcs[next]; next = (next + 1) % srcs.Length;
                s.panStereo = Mathf.Clamp(pan, -1f, 1f);
                s.pitch = pitch;
                // The source volume is reset to 1 so the one-shot scale alone sets the level; for
                // example, vol 0.5 with master 0.8 plays at 0.4, and any product above 1 is
                // clamped.
                s.volume = 1f; s.PlayOneShot(clip, Mathf.Clamp01(vol * master));
                played++;
                return true;
            }
            public static int Playing()
            {
                int n = 0;
                // This counts the pool sources that report isPlaying; it is 0 before Init has
                // built the sources.
                if (srcs != null) foreach (AudioSource s in srcs) if (s != null && s.isPlaying) n++;
                return n;
            }
            public static bool Has(string name) { return clips.ContainsKey(name); }

            // one footstep blip: alternating clips avoid the machine-gun effect; pan sets left/right
            public static void Step(string surface, bool run, float pan, string tile)
            {
                stepAlt++;
                // stepAlt is incremented first, so the first footstep on "stone" uses
                // step_stone_2, the next step_stone_1, and so on.
                string n = "step_" + surface + "_" + (1 + (stepAlt & 1));
                // A surface with no clip of its own falls back to the wood footstep of the same
                // variant, which still has to be loaded for Play to succeed.
                if (!clips.ContainsKey(n)) n = "step_wood_" + (1 + (stepAlt & 1));
                // Running raises the pitch by 8%, which also shortens the clip slightly.
                if (Play(n, stepVol, pan, run ? 1.08f : 1f))
                {
                    stepsPlayed++;
                    // This logs the first six footsteps and then every 25th one, which keeps the
                    // log short during long walks.
                    if (stepsPlayed <= 6 || stepsPlayed % 25 == 0)
                        Log("SFX step #" + stepsPlayed + " " + n + " tile " + tile + " pan " + pan.ToString("0.00"));
                }
            }
            public static int stepsPlayed, bumpsPlayed;
        }
    }
}
