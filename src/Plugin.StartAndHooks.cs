using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace GeoMythicaAccess
{
    [BepInPlugin("geomythica.access", "Geo Mythica Access", "0.2.1")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Written into the log at startup so a tester can confirm which build
        /// is actually running.
        /// </summary>
        public const string BUILD = "GeoMythicaAccess build run2e";
        /// <summary>
        /// Running plugin instance, set first thing in Awake. Log reaches the BepInEx logger
        /// through it and skips that logger while it is null.
        /// </summary>
        private static Plugin I;
        /// <summary>
        /// Folder of the plugin DLL, taken from Info.Location in Awake. If that step throws it
        /// stays null, and Awake then skips Sfx.Init and UpdInit.
        /// </summary>
        private static string pluginDir;
        /// <summary>
        /// Path of GeoMythicaAccess.log in pluginDir. Awake empties the file at each start and Log
        /// appends to it.
        /// </summary>
        private static string ownLog;
        /// <summary>
        /// Set when LoadLibraryW loads one of the two candidate DLL paths. It is cleared again if
        /// the testIfRunning call throws. Speak calls NVDA only while it is true.
        /// </summary>
        private static bool nvdaLoaded;
        /// <summary>
        /// Last cleaned text passed to Speak from any source except "repeat".
        /// </summary>
        private static string lastSpoken;
        /// <summary>
        /// Source tag of the most recent Speak call, repeats included. Say reads it to decide
        /// whether to interrupt.
        /// </summary>
        private static string lastSrc;
        /// <summary>
        /// Maps cleaned text to the realtime it was last spoken, for the 2.5 second repeat filter
        /// in Speak.
        /// </summary>
        private static Dictionary<string, float> recent = new Dictionary<string, float>();
        /// <summary>
        /// Keys LogOnce has already written. Each key is logged at most once per session.
        /// </summary>
        private static HashSet<string> errorsLogged = new HashSet<string>();
        /// <summary>
        /// True when disable.txt exists in the plugin folder. Patches and Sfx are then not
        /// installed, and the text hooks return early.
        /// </summary>
        private static bool safeMode;
        private static int spokenCount;
        /// <summary>
        /// GameMaster last passed to a hook. AllMoney reads the currencies from it.
        /// </summary>
        private static GameMaster gm;
        /// <summary>
        /// Keyed by "TypeFullName.fieldName". A null FieldInfo is cached too, so a missing field is
        /// searched for and logged only once.
        /// </summary>
        private static Dictionary<string, FieldInfo> fieldCache = new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Created at the start of InstallPatches. PatchM and the other patch calls use it, so it
        /// must exist before any of them run.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Text of the last scene spoken. ScenePost skips the same text again, and TitlePost resets
        /// it so a scene is read again after going back to the title.
        /// </summary>
        private static string lastScene;
        // Area naming: map names come from the map definition's displayName.
        private static bool openedFromWorld;
        /// <summary>
        /// Menu whose content was just spoken. CrawlPost and the two query hooks set it.
        /// </summary>
        private static MenuModel announcedMenu;
        // Key of the last announced area, so the same area is not announced twice.
        private static string lastAreaKey;
        /// <summary>
        /// Menu that last received a key the game actually handled. MenuKeyPost sets it.
        /// </summary>
        private static MenuModel pendingMenu;
        private static readonly HashSet<string> describedMenus = new HashSet<string>();
        private MenuModel lastTop;
        /// <summary>
        /// StartWorldMapPost clears this on every world map start.
        /// </summary>
        private static string lastLocMsg;
        private static int lastTx;
        private static int lastTy;
        private DungeonInstance.DungeonModes lastMode;
        private CombatController.States lastCombatState;

        // ---- NVDA
        [DllImport("nvdaControllerClient64.dll", CharSet = CharSet.Unicode)]
        private static extern int nvdaController_testIfRunning();
        /// <summary>
        /// Stops any speech in progress. Speak calls it only for interrupting speech.
        /// </summary>
        [DllImport("nvdaControllerClient64.dll", CharSet = CharSet.Unicode)]
        private static extern int nvdaController_speakText(string text);
        [DllImport("nvdaControllerClient64.dll", CharSet = CharSet.Unicode)]
        private static extern int nvdaController_cancelSpeech();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        // ---- Keys, read from the OS directly.
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        private int lastTalkIdx = -1;
        private int lastPostIdx = -1;
        private string lastCombatKey = string.Empty;
        private string lastTutorial = string.Empty;
        /// <summary>
        /// Windows virtual key codes for Page Up, Page Down, End and Home.
        /// </summary>
        private const int VK_PRIOR = 0x21;
        private const int VK_NEXT = 0x22;
        private const int VK_END = 0x23;
        private const int VK_HOME = 0x24;
        private Dictionary<int, bool> keyDown = new Dictionary<int, bool>();
        private HashSet<int> hotEdge = new HashSet<int>();
        /// <summary>
        /// Virtual key codes polled through GetAsyncKeyState. The letters and digits are written as
        /// chars because their character codes equal their virtual key codes.
        /// </summary>
        private static readonly int[] hotVks = { 0xDB, 0xDD, 0xE2, 0xDE, VK_PRIOR, VK_NEXT, VK_END, VK_HOME, 'M', 'C', 'P',
            'G', 'Q', 'R', 'H', 'T', 'B', 'A', 'E', 'Y', '1', '2', '3', 0x75, 0x76, 0x77, 0x78 }; // F6 to F9
        private HashSet<KeyCode> gameKeys = new HashSet<KeyCode>();
        private float gameKeysTime = -100f;

        // ---- Navigation
        private List<Ent> navAllEnts = new List<Ent>();
        private List<Ent> navList = new List<Ent>();
        private int navIdx = -1;
        private int navCat;
        public const string HelpText = "Geo Mythica Access run 2e. In a fight: T says your target with direction, distance and health. Y lists all enemies, nearest first. B turns the target beacon sound on or off. Page Down and Page Up: next or previous nearby thing, with direction and distance. Shift Page Down and Shift Page Up: change category: all, exits, people, chests, enemies, interactables. Home: directions to the selected thing. Shift Home: walk there automatically; any key stops it. End: list this category. C: coordinates. M: map name. Shift M: money. 1, 2, 3: party member status. G: party health. Q: quests. P: where am I. R: repeat last speech. H: this help. F6: footsteps on or off. F7 and F8: sound volume down and up. F9: naming bumped objects on or off.";
        // CatKeys are the categories the scans give (Ent.cat); CatNames are what is spoken.
        private static readonly string[] CatKeys    = { "all", "exits", "people", "chests", "enemies", "interactables" };
        /// <summary>
        /// Spoken names, paired with CatKeys by index. Both arrays must keep the same length and
        /// order.
        /// </summary>
        private static readonly string[] CatNames   = { "all", "exits", "people", "chests", "enemies", "interactables" };
        private float navBuilt = -100f;
        private string navSelKey;
        private object navMapRef;
        private List<string> scanLines = new List<string>();
        private float scanTime = -100f;
        private int scanPage;
        private Dictionary<object, HsInfo> hsCache = new Dictionary<object, HsInfo>();
        private Dictionary<string, string> levelNames = new Dictionary<string, string>();
        private Dictionary<int, string> spokenText = new Dictionary<int, string>();
        private Dictionary<int, string> candText = new Dictionary<int, string>();
        private Dictionary<int, float> candTime = new Dictionary<int, float>();

        // ---- Auto walking
        private static Walk walk;
        private static volatile bool virtActive;
        private static float virtH;
        private static float virtV;
        private static bool axisPatched;
        private static float testAxisUntil;
        private static float testH;
        private static float testV;
        private static float lastAxisH;
        private static float lastAxisV;
        private static float axisLogT;
        private static int axisLogCount;
        // Set by watcher_on.txt: the screen text watcher stays on.
        private bool watcherForced;
        private float scanTimer;
        private int diagCount;
        private int scanErrors;

        private bool busyWasLong;
        private float busySince = -1f;
        private int lastJoyCount = -1;
        private bool bindingsChecked;
        private bool joyLogged;
        private int keyLogCount;
        private string lastKeyLog = string.Empty;
        private int lastLogC = int.MinValue;
        private int lastLogR = int.MinValue;
        private float joyT;
        private int joyNoiseLogs;
        private static readonly HashSet<string> logKeys = new HashSet<string>();

        // ---- Combat target callouts
        private ActorInstance tgtLast;
        private CharacterInstance tgtPlayerLast;
        private bool tgtHadExplicit;
        private bool tgtInReachSpoken = true;
        private bool tgtInReachPending = true;
        private float tgtPendingSince;
        private float tgtLastRangeSpeak = -10f;
        private float tgtLastChangeSpeak = -10f;

        // ---- Fight audio beacon
        private float beaconNext;

        private static readonly HashSet<string> dropTok = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "label", "display", "object", "text", "name", "panel", "container", "ui", "canvas", "area", "sprite", "image", "active", "activeself", "component", "transform", "rect", "layout", "frame", "base", "mesh", "model", "papermodel", "papermodell", "chest", "treasure", "prop", "yes", "no", "option", "choice", "close", "open", "party", "shop", "merchant" };
        private static readonly HashSet<string> wallish = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "stone", "stones", "wall", "walls", "door", "doors", "tile", "tiles", "gate", "gates", "barrier" };
        private static Dictionary<string, string> friendlyCache = new Dictionary<string, string>();

        private static float curH;
        private static float curV;

        private static object stepMap;
        private static int stepC;
        private static int stepR;
        private static Vector2 stepPos;
        private static float stepT;
        private static int stepPanAlt;
        private static int stepJumps;
        private static float bumpLastT;
        private static float bumpLastSound;
        private static Dictionary<string, float> bumpSpokenAt = new Dictionary<string, float>();

        private float gmSearch;
        private float driverWalkWait;
        private float driverExploreWait;

        private List<string> driverLines;
        private int driverIdx;
        private float driverWait;
        private bool driverDone;

        /// <summary>
        /// Writes to the BepInEx log and to ownLog with an HH:mm:ss.fff time stamp. Each target has
        /// its own try, so one failing does not stop the other and Log itself never throws.
        /// </summary>
        static void Log(string s) { try { if (I != null) I.Logger.LogInfo(s); } catch { } try { if (ownLog != null) File.AppendAllText(ownLog, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\r\n"); } catch { } }
        /// <summary>
        /// Only the first call for a given key is written, with an "ERROR(once)" prefix. Later
        /// calls with that key are dropped, so a failure that keeps repeating does not flood the
        /// log.
        /// </summary>
        static void LogOnce(string key, string s) { if (errorsLogged.Contains(key)) return; errorsLogged.Add(key); Log("ERROR(once) " + key + ": " + s); }
        /// <summary>
        /// Example: "&lt;b&gt;Hi&lt;/b&gt;\n[you]" loses its tags, giving "Hi\n[you]". The brackets
        /// go next, giving "Hi\nyou", and the newline becomes a space, giving "Hi you". Null gives
        /// an empty string, which Speak treats as nothing to say.
        /// </summary>
        static string Clean(string s)
        {
            if (s == null) return string.Empty;
            // Removes every <...> span, such as rich text tags, before the brackets are stripped.
            s = Regex.Replace(s, @"<[^>]*>", string.Empty);
            s = s.Replace("[", string.Empty).Replace("]", string.Empty).Replace("{", string.Empty).Replace("}", string.Empty);
            s = s.Replace('\r', ' ').Replace('\n', ' ');
            // Collapses runs of whitespace, including those left by the removed line breaks, into
            // single spaces and trims the ends.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }

        static HashSet<object> hintedSpots = new HashSet<object>();
        public static int bumpEvents = 0, bumpSounds = 0, bumpSpoken = 0;
        private static string bumpLastKey = string.Empty;
        static int wPreC, wPreR; static bool wPreOk;

        // ---- Speech
        public static void Speak(string raw, bool interrupt, string src)
        {
            // Steps in order: clean the text, drop empty text, apply the repeat filter, record the
            // text, then speak through NVDA or only log it. Any exception is logged once under
            // "speak" and the text is lost.
            try
            {
            string s = Clean(raw);
            if (s.Length == 0) return;
            float now = Time.realtimeSinceStartup;
            float last;
            // Only sources starting with "text:" are filtered. Example: text spoken at 10.0 s is
            // dropped at 11.5 s; the drop happens before the timestamp is updated, so it still
            // reads 10.0 and the same text at 12.6 s is spoken.
            if (src.StartsWith("text:") && recent.TryGetValue(s, out last) && now - last < 2.5f) return;
            // Every source records its timestamp, so a "text:" line right after the same line from
            // another source is also dropped. Past 200 entries the map is cleared, keeping only
            // the current text.
            recent[s] = now; if (recent.Count > 200) { recent.Clear(); recent[s] = now; }
            // A "repeat" call does not overwrite lastSpoken, so repeating again gives the same
            // text.
            if (src != "repeat") lastSpoken = s;
            lastSrc = src;
            int rc = 0;
            if (nvdaLoaded)
            {
                // Speech is cancelled only when interrupt is set; otherwise NVDA queues the new
                // text after whatever is playing.
                if (interrupt) rc = nvdaController_cancelSpeech();
                // The return code is only logged, and spokenCount goes up whatever it is.
                int rc2 = nvdaController_speakText(s);
                spokenCount++;
                Log("SPOKEN rc=" + rc2 + (interrupt ? " (interrupt, cancel rc=" + rc + ")" : " (queued)") + " [" + src + "] " + s);
                return;
            }
            // Without the DLL the text still reaches the log, tagged with its source.
            Log("SPOKEN rc=-1 (nvda dll not loaded) [" + src + "] " + s);
        }
            catch (Exception e) { LogOnce("speak", e.ToString()); }
        }
        /// <summary>
        /// Interrupts only when the previous Speak came from a "dialogue" source. Dialogue lines
        /// therefore cut each other off, while text after other speech waits in NVDA's queue.
        /// </summary>
        static void Say(string raw, string src) { Speak(raw, lastSrc != null && lastSrc.StartsWith("dialogue"), src); }

        /// <summary>
        /// Order matters: the log comes first, then the NVDA library, then the marker files.
        /// Patches come after safeMode is known.
        /// </summary>
        void Awake()
        {
            I = this;
            // The log file is emptied here, so it only holds the current session.
            try { pluginDir = Path.GetDirectoryName(Info.Location); ownLog = Path.Combine(pluginDir, "GeoMythicaAccess.log"); try { File.WriteAllText(ownLog, string.Empty); } catch { } }
            catch (Exception e) { Logger.LogError("path: " + e); }
            Log(BUILD);
            Log("Unity " + Application.unityVersion + ", game version " + Application.version + ", plugin dir " + pluginDir);

            // Application.dataPath is the game's data folder, and its parent is the game folder.
            string gameDir = Path.GetDirectoryName(Application.dataPath);
            string gameDll = Path.Combine(gameDir, "nvdaControllerClient64.dll");
            string pluginDll = Path.Combine(pluginDir, "nvdaControllerClient64.dll");
            // The game folder is tried first, then the plugin folder, and the first load that
            // succeeds ends the loop. The later DllImport calls, which name the DLL without a
            // path, then use the module that is already loaded.
            foreach (var path in new[] { gameDll, pluginDll })
            {
                if (!File.Exists(path)) { Log("nvda dll not at " + path); continue; }
                IntPtr h = LoadLibraryW(path);
                Log("LoadLibrary " + path + " -> " + (h == IntPtr.Zero ? "FAILED err " + Marshal.GetLastWin32Error() : "ok"));
                if (h != IntPtr.Zero) { nvdaLoaded = true; break; }
            }
            // Called even when nothing was loaded. In that case it throws, and nvdaLoaded ends up
            // false. A nonzero rc only gets logged, so a loaded DLL with NVDA not running keeps
            // nvdaLoaded true.
            try { int rc = nvdaController_testIfRunning(); Log("NVDA testIfRunning rc=" + rc + " (0 = NVDA running)"); }
            catch (Exception e) { nvdaLoaded = false; Log("NVDA testIfRunning exception: " + e.GetType().Name + " " + e.Message); }

            safeMode = File.Exists(Path.Combine(pluginDir, "disable.txt"));
            if (safeMode) Log("disable.txt present: game text patches OFF (safe mode)");
            // When set, the screen text watcher stays on.
            watcherForced = File.Exists(Path.Combine(pluginDir, "watcher_on.txt"));
            if (watcherForced) Log("watcher_on.txt present: screen text watcher always on");
            // Spoken before any patching, so speech can be checked even if patching later fails.
            Speak("Geo Mythica Access loaded", false, "startup");

            if (!safeMode)
            {
                try { InstallPatches(); } catch (Exception e) { LogOnce("patches", e.ToString()); }
            }
            if (!safeMode && pluginDir != null) Sfx.Init(pluginDir);
            // Runs in safe mode too, and a failure is logged once.
            try { LoadDriver(); } catch (Exception e) { LogOnce("driver load", e.ToString()); }
            // Runs only when the plugin folder is known.
            if (pluginDir != null) UpdInit();
        }

        /// <summary>
        /// Field fetch through reflection with a per type cache.
        /// </summary>
        static T GetF<T>(object o, string name, T def)
        {
            // Searches the runtime type of o and then its base types, and caches the result per
            // type and name. A null object, a missing field or a null value returns def. A failed
            // cast is caught, logged once and also returns def.
            try
            {
                if (o == null) return def;
                Type t = o.GetType();
                string key = t.FullName + "." + name;
                FieldInfo fi;
                if (!fieldCache.TryGetValue(key, out fi))
                {
                    Type cur = t;
                    fi = null;
                    // With DeclaredOnly, each type is searched only for its own fields. Walking
                    // BaseType this way also finds private fields declared on base classes.
                    while (cur != null && fi == null) { fi = cur.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); cur = cur.BaseType; }
                    // Stored even when null, so a missing field is not searched for again.
                    fieldCache[key] = fi;
                    if (fi == null) LogOnce("field " + key, "field missing " + key);
                }
                if (fi == null) return def;
                object v = fi.GetValue(o);
                if (v == null) return def;
                // Unboxing needs the exact type. Reading an int field as GetF<long> throws here,
                // and the catch below returns def.
                return (T)v;
            }
            catch (Exception e) { LogOnce("GetF " + name, e.Message); return def; }
        }
        /// <summary>
        /// Finds the method by name on the runtime type. A missing method throws instead of
        /// returning null. Exceptions from the called method arrive wrapped in
        /// TargetInvocationException.
        /// </summary>
        static object CallPriv(object o, string method, params object[] args)
        {
            MethodInfo mi = AccessTools.Method(o.GetType(), method);
            if (mi == null) throw new Exception("method missing " + method);
            return mi.Invoke(o, args);
        }
        /// <summary>
        /// Looks the name up in Assembly-CSharp. A type that is not there is logged and returned as
        /// null.
        /// </summary>
        static Type GT(string name) { Type t = Type.GetType(name + ", Assembly-CSharp", false); if (t == null) Log("type not found: " + name); return t; }

        /// <summary>
        /// The postfix is found by name among Plugin's static methods. Returns false, after
        /// logging, when the target is null or the patch throws.
        /// </summary>
        static bool PatchM(MethodBase m, string postfix, string label)
        {
            try
            {
                if (m == null) { Log("patch target missing: " + label); return false; }
                MethodInfo mi = typeof(Plugin).GetMethod(postfix, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                harmony.Patch(m, null, new HarmonyMethod(mi));
                Log("patched " + label);
                return true;
            }
            catch (Exception e) { LogOnce("patch " + label, e.ToString()); return false; }
        }
        /// <summary>
        /// A null type is skipped without logging. A missing method is logged by PatchM under
        /// "Type.method".
        /// </summary>
        static void PatchPostfix(Type t, string method, string postfix)
        {
            if (t == null) return;
            PatchM(AccessTools.Method(t, method), postfix, t.Name + "." + method);
        }
        /// <summary>
        /// Each group of patches has its own try, so a failure in one group does not stop the
        /// others.
        /// </summary>
        void InstallPatches()
        {
            harmony = new Harmony("geomythica.access");
            var asm = typeof(GameMaster).Assembly;
            // GetTypes can throw ReflectionTypeLoadException. The partial array it carries is used
            // instead and may contain nulls.
            int typeCount = 0; try { typeCount = asm.GetTypes().Length; } catch (ReflectionTypeLoadException e) { typeCount = e.Types.Length; }
            // The count only feeds a warning in the log. Patching goes ahead whatever the count
            // is.
            Log("Assembly-CSharp type count " + typeCount + (typeCount != 511 ? " (WARNING: expected 511, game may have been updated)" : " (expected 511)"));
            PatchPostfix(typeof(MessageCommand), "Start", "MessagePost");
            PatchPostfix(typeof(MultiMessageCommand), "Start", "MessagePost");
            PatchPostfix(typeof(DungeonInstance), "OpenChest", "ChestPost");
            PatchPostfix(typeof(ShowTextOverlayCommand), "Start", "OverlayPost");
            PatchPostfix(typeof(ShowSceneCommand), "Start", "ScenePost");
            PatchPostfix(typeof(GameMaster), "StartTitleScreen", "TitlePost");
            PatchPostfix(typeof(GameMaster), "StartDungeon", "StartDungeonPost");
            PatchPostfix(typeof(GameMaster), "RestoreDungeon", "RestoreDungeonPost");
            PatchPostfix(typeof(GameMaster), "StartWorldMap", "StartWorldMapPost");
            PatchPostfix(typeof(GameMaster), "ShowQuery", "QueryPost");
            PatchPostfix(typeof(GameMaster), "ShowBigQuery", "BigQueryPost");
            // Hooks the first constructor GetConstructors returns. CrawlPost must stay public
            // because the lookup uses BindingFlags.Public only.
            try { ConstructorInfo ci = typeof(TextCrawlMenu).GetConstructors()[0]; harmony.Patch(ci, null, new HarmonyMethod(typeof(Plugin).GetMethod("CrawlPost", BindingFlags.Static | BindingFlags.Public))); Log("patched TextCrawlMenu..ctor"); }
            catch (Exception e) { LogOnce("crawl", e.ToString()); }

            // Key presses on every menu.
            string[] keyMethods = new[] { "OnUpKey", "OnDownKey", "OnLeftKey", "OnRightKey", "OnConfirm", "OnCancel" };
            // Counted only for the summary log line below.
            int menuTypes = 0, keyHooks = 0;
            Type[] allTypes;
            try { allTypes = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { allTypes = e.Types; }
            foreach (Type t in allTypes)
            {
                // Skips the null entries from a partial type load, and skips MenuModel itself. Key
                // methods declared only on MenuModel are therefore never hooked.
                if (t == null || !t.IsSubclassOf(typeof(MenuModel))) continue;
                menuTypes++;
                foreach (string keyMethod in keyMethods)
                {
                    try
                    {
                        // DeclaredOnly makes each override get patched on the type that declares
                        // it, so a method is not patched again through a subclass that only
                        // inherits it.
                        MethodInfo m = t.GetMethod(keyMethod, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        // Only parameterless overloads are hooked, because MenuKeyPost takes no
                        // game arguments. MenuKeyPre takes the keys away from the game while the
                        // settings menu or the update question is open.
                        if (m == null || m.GetParameters().Length != 0) continue;
                        // MenuKeyPre runs before the menu's own handler and MenuKeyPost after it.
                        // MenuKeyPost reads __runOriginal to know whether the prefix skipped the
                        // handler.
                        harmony.Patch(m, new HarmonyMethod(typeof(Plugin).GetMethod("MenuKeyPre", BindingFlags.Static | BindingFlags.Public)),
                            new HarmonyMethod(typeof(Plugin).GetMethod("MenuKeyPost", BindingFlags.Static | BindingFlags.Public)));
                        keyHooks++;
                    }
                    catch (Exception e) { LogOnce("menu " + t.Name + keyMethod, e.Message); }
                }
            }
            Log("menu patches: " + menuTypes + " MenuModel types, " + keyHooks + " key hooks");
            try
            {
                // Only the overload that takes an axis name is patched.
                MethodInfo ga = typeof(Rewired.Player).GetMethod("GetAxisRaw", new Type[] { typeof(string) });
                if (ga == null) Log("Rewired.Player.GetAxisRaw(string) not found: auto-walk off");
                else
                {
                    harmony.Patch(ga, null, new HarmonyMethod(typeof(Plugin).GetMethod("AxisPost", BindingFlags.Static | BindingFlags.Public)));
                    // Set only after the patch succeeds, so it records whether axis patching
                    // worked.
                    axisPatched = true;
                    Log("patched Rewired.Player.GetAxisRaw (postfix)");
                }
            }
            catch (Exception e) { LogOnce("axis patch", e.ToString()); }
            try
            {
                // Buttons read as not pressed while the settings menu blocks game input.
                HarmonyMethod bp = new HarmonyMethod(typeof(Plugin).GetMethod("ButtonPost", BindingFlags.Static | BindingFlags.Public));
                // The same postfix covers both the held and the just-pressed button checks.
                foreach (string b in new[] { "GetButton", "GetButtonDown" })
                {
                    MethodInfo gb = typeof(Rewired.Player).GetMethod(b, new Type[] { typeof(string) });
                    if (gb == null) Log("Rewired.Player." + b + "(string) not found");
                    else { harmony.Patch(gb, null, bp); Log("patched Rewired.Player." + b + " (postfix)"); }
                }
            }
            catch (Exception e) { LogOnce("button patch", e.ToString()); }
            try
            {
                // Hit and swing sounds: enemy HPs are taken before the player's action and
                // compared after it.
                MethodInfo execute = AccessTools.Method(typeof(Spell), "Execute", new Type[] { typeof(ActorInstance) });
                // If this overload is missing, the hit patch is skipped and only logged.
                if (execute == null) Log("Spell.Execute not found");
                else
                {
                    harmony.Patch(execute, new HarmonyMethod(typeof(Plugin).GetMethod("ExecPre", BindingFlags.Static | BindingFlags.Public)),
                        new HarmonyMethod(typeof(Plugin).GetMethod("ExecPost", BindingFlags.Static | BindingFlags.Public)));
                    Log("patched Spell.Execute (hits)");
                }
            }
            catch (Exception e) { LogOnce("hit patch", e.ToString()); }
            // KillPost runs after CombatController.OnActorDefeated.
            PatchPostfix(typeof(CombatController), "OnActorDefeated", "KillPost");
            // Easier fights.
            PatchPostfix(typeof(NpcInstance), "GetMoveSpeed", "EasySpeedPost");
            // These three and the TakeDamage prefix below change game values. Like every other
            // patch here, they are installed only when not in safe mode.
            PatchPostfix(typeof(NpcInstance), "GetAttackInterval", "EasyAttackPost");
            PatchPostfix(typeof(Spell), "GetBuff", "EasyTauntPost");
            try { harmony.Patch(AccessTools.Method(typeof(ActorInstance), "TakeDamage"), new HarmonyMethod(typeof(Plugin).GetMethod("EasyDamagePre", BindingFlags.Static | BindingFlags.Public))); Log("patched ActorInstance.TakeDamage (easier fights)"); }
            catch (Exception e) { LogOnce("damage patch", e.ToString()); }
            try
            {
                // The tile and NPC collision checks share one postfix, CollisionPost. Each is
                // patched only if it is found.
                MethodInfo tc = typeof(IMovable).GetMethod("PreventTileCollision");
                MethodInfo nc = typeof(IMovable).GetMethod("PreventNpcCollision");
                HarmonyMethod cp = new HarmonyMethod(typeof(Plugin).GetMethod("CollisionPost", BindingFlags.Static | BindingFlags.Public));
                if (tc != null) { harmony.Patch(tc, null, cp); Log("patched IMovable.PreventTileCollision (bump)"); } else Log("IMovable.PreventTileCollision not found");
                if (nc != null) { harmony.Patch(nc, null, cp); Log("patched IMovable.PreventNpcCollision (bump)"); } else Log("IMovable.PreventNpcCollision not found");

                // The world map hero movement gets both a prefix and a postfix.
                MethodInfo wm = AccessTools.Method(typeof(WorldMapInstance), "HandleHeroMovement");
                if (wm != null) { harmony.Patch(wm, new HarmonyMethod(typeof(Plugin).GetMethod("WorldMovePre", BindingFlags.Static | BindingFlags.Public)), new HarmonyMethod(typeof(Plugin).GetMethod("WorldMovePost", BindingFlags.Static | BindingFlags.Public))); Log("patched WorldMapInstance.HandleHeroMovement (bump)"); }
                else Log("WorldMapInstance.HandleHeroMovement not found");
            }
            catch (Exception e) { LogOnce("bump patch", e.ToString()); }
        }

        /// <summary>
        /// One postfix serves both MessageCommand.Start and MultiMessageCommand.Start, so
        /// __instance is typed as object. The text comes from the dungeon argument after Start has
        /// run. Null text is logged and not spoken.
        /// </summary>
        public static void MessagePost(object __instance, DungeonInstance dungeon)
        {
            try
            {
                if (safeMode) return;
                string m = dungeon.messageText;
                Log("hook " + __instance.GetType().Name + ".Start messageText=" + (m != null ? "'" + Clean(m) + "'" : "<null>"));
                if (m != null) Say(m, "dialogue");
            }
            catch (Exception e) { LogOnce("MessagePost", e.ToString()); }
        }
        /// <summary>
        /// Reads the dungeon's messageText after OpenChest has run. The "dialogue:chest" source
        /// lets the next Say interrupt it.
        /// </summary>
        public static void ChestPost(DungeonInstance __instance)
        {
            try
            {
                if (safeMode) return;
                string m = __instance.messageText;
                Log("hook OpenChest messageText=" + (m != null ? "'" + Clean(m) + "'" : "<null>"));
                if (m != null) Say(m, "dialogue:chest");
            }
            catch (Exception e) { LogOnce("ChestPost", e.ToString()); }
        }
        /// <summary>
        /// Queued, never interrupting. Null overlay text is logged as an empty string and not
        /// spoken.
        /// </summary>
        public static void OverlayPost(DungeonInstance dungeon)
        {
            try
            {
                if (safeMode) return;
                Log("hook ShowTextOverlay '" + Clean(dungeon.overlayText) + "'");
                if (dungeon.overlayText != null) Speak(dungeon.overlayText, false, "dialogue:overlay");
            }
            catch (Exception e) { LogOnce("OverlayPost", e.ToString()); }
        }
        /// <summary>
        /// Empty text is skipped, and so is the same text twice in a row.
        /// </summary>
        public static void ScenePost(DungeonInstance dungeon)
        {
            try
            {
                if (safeMode) return;
                string t = dungeon.sceneText;
                if (string.IsNullOrEmpty(t)) return;
                if (t == lastScene) return;
                lastScene = t;
                Log("hook ShowScene text '" + Clean(t) + "'");
                Speak(t, false, "dialogue:scene");
            }
            catch (Exception e) { LogOnce("ScenePost", e.ToString()); }
        }
        /// <summary>
        /// Joins the crawl's lines with spaces into one utterance, then marks this menu as
        /// announced.
        /// </summary>
        public static void CrawlPost(TextCrawlMenu __instance)
        {
            try
            {
                string[] lines = GetF<string[]>(__instance, "lines", null);
                Log("hook TextCrawlMenu ctor lines=" + (lines != null ? lines.Length.ToString() : "<null>"));
                if (lines != null) Speak(string.Join(" ", lines), false, "dialogue:crawl");
                announcedMenu = __instance;
            }
            catch (Exception e) { LogOnce("CrawlPost", e.ToString()); }
        }
        /// <summary>
        /// Example: query "Rest here?" with options "Yes" and "No" and defaultYes true gives "Rest
        /// here?. Yes or No. Yes selected." It interrupts current speech.
        /// </summary>
        public static void QueryPost(GameMaster __instance, string query, string yes, string no, bool defaultYes)
        {
            try
            {
                gm = __instance;
                Log("hook ShowQuery");
                announcedMenu = __instance.queryMenu;
                Speak(query + ". " + yes + " or " + no + ". " + (defaultYes ? yes : no) + " selected.", true, "query");
            }
            catch (Exception e) { LogOnce("QueryPost", e.ToString()); }
        }
        /// <summary>
        /// Same as QueryPost with two query lines. The chosen option is option1 when defaultOption1
        /// is true, otherwise option2.
        /// </summary>
        public static void BigQueryPost(GameMaster __instance, string queryLine1, string queryLine2, string option1, string option2, bool defaultOption1)
        {
            try
            {
                gm = __instance;
                Log("hook ShowBigQuery");
                announcedMenu = __instance.queryMenu;
                Speak(queryLine1 + ". " + queryLine2 + ". " + option1 + " or " + option2 + ". " + (defaultOption1 ? option1 : option2) + " selected.", true, "query");
            }
            catch (Exception e) { LogOnce("BigQueryPost", e.ToString()); }
        }
        /// <summary>
        /// Clears the area and scene memory, so both are spoken again after the title screen.
        /// visitedAreas is kept.
        /// </summary>
        public static void TitlePost(GameMaster __instance)
        {
            try
            {
                gm = __instance;
                lastAreaKey = null;
                lastScene = string.Empty;
                Log("hook GameMaster.StartTitleScreen");
            }
            catch (Exception e) { LogOnce("TitlePost", e.ToString()); }
        }

        // Keys of every area entered this session.
        private static readonly HashSet<string> visitedAreas = new HashSet<string>();

        /// <summary>
        /// ", visited" for an exit to an area entered before: kind "D" for a dungeon, "W" for a
        /// world map, matching the keys AnnounceArea gets.
        /// </summary>
        static string VisitedMark(string kind, string path)
        {
            // Example: kind "D" and path p build the key "D:p", which has the same form as the
            // dungeon keys passed to AnnounceArea. A null kind always gives an empty string.
            return kind != null && visitedAreas.Contains(kind + ":" + path) ? ", visited" : string.Empty;
        }

        /// <summary>
        /// Speaks the area name unless the same area was announced last.
        /// </summary>
        static void AnnounceArea(string key, string name, string src)
        {
            // The key is added before the repeat check, so an area counts as visited even when its
            // name is not spoken again.
            visitedAreas.Add(key);
            if (key == lastAreaKey) { Log("area unchanged (" + key + ")"); return; }
            lastAreaKey = key;
            Log("area " + key + " = " + name + " via " + src);
            // Interrupts: arriving at a new area is new content, and the previous
            // area's dialogue is not worth finishing.
            Speak(name, true, "area");
        }

        /// <summary>
        /// Keys the area as "D:" plus the dungeon path and speaks the map's displayName. A null
        /// dungeon is skipped.
        /// </summary>
        public static void StartDungeonPost(GameMaster __instance)
        {
            try
            {
                gm = __instance;
                if (safeMode || __instance.dungeon == null) return;
                AnnounceArea("D:" + __instance.dungeon.path, __instance.dungeon.map.displayName, "StartDungeon");
            }
            catch (Exception e) { LogOnce("StartDungeonPost", e.ToString()); }
        }
        /// <summary>
        /// Uses the same key as StartDungeonPost, so restoring the dungeon just entered is not
        /// announced twice.
        /// </summary>
        public static void RestoreDungeonPost(GameMaster __instance)
        {
            try
            {
                gm = __instance;
                if (safeMode || __instance.dungeon == null) return;
                AnnounceArea("D:" + __instance.dungeon.path, __instance.dungeon.map.displayName, "RestoreDungeon");
            }
            catch (Exception e) { LogOnce("RestoreDungeonPost", e.ToString()); }
        }
        /// <summary>
        /// Keys the area as "W:" plus the world map path, and clears lastLocMsg on each world map
        /// start.
        /// </summary>
        public static void StartWorldMapPost(GameMaster __instance)
        {
            try
            {
                gm = __instance;
                if (safeMode || __instance.worldMap == null) return;
                AnnounceArea("W:" + __instance.worldMap.path, __instance.worldMap.def.displayName, "StartWorldMap");
                lastLocMsg = null;
            }
            catch (Exception e) { LogOnce("StartWorldMapPost", e.ToString()); }
        }

        /// <summary>
        /// __runOriginal is false when MenuKeyPre skipped the menu's own handler.
        /// </summary>
        public static void MenuKeyPost(MenuModel __instance, MethodBase __originalMethod, bool __runOriginal)
        {
            try
            {
                // A key that MenuKeyPre took from the menu changed nothing to read.
                if (safeMode || !__runOriginal) return;
                pendingMenu = __instance;
                Log("menu key " + __instance.GetType().Name + "." + __originalMethod.Name);
            }
            catch (Exception e) { LogOnce("MenuKeyPost", e.ToString()); }
        }

        /// <summary>
        /// Example: "FIRE_SWORD" becomes "fire sword". Null gives an empty string.
        /// </summary>
        static string Pretty(string s) { return s != null ? s.Replace('_', ' ').ToLowerInvariant() : string.Empty; }
        /// <summary>
        /// Example: "USD" and 12.5 give "$12.50". Any other currency uses "0.##", so 3 gives "3"
        /// and 2.50 gives "2.5", followed by the currency name.
        /// </summary>
        static string Money(string cur, decimal amt)
        {
            if (cur == "USD") return "$" + amt.ToString("0.00");
            return amt.ToString("0.##") + " " + cur;
        }
        /// <summary>
        /// Joins every currency slot with ", ". Returns an empty string when no GameMaster or game
        /// data has been seen yet.
        /// </summary>
        static string AllMoney()
        {
            if (gm == null || gm.gameData == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (GameData.CurrencySlot cs in gm.gameData.currencies)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(Money(cs.name, cs.amount));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Example: a level 3 character named Hero with 20 of 30 HP and 5 of 10 MP gives "Hero,
        /// level 3, HP 20 of 30, MP 5 of 10". MP is left out when its maximum is 0 or GetMaxMP
        /// throws.
        /// </summary>
        static string CharLine(CharacterInstance c)
        {
            if (c == null) return string.Empty;
            string s = c.def.displayName + ", level " + c.level + ", HP " + c.hp + " of " + c.GetMaxHP();
            int mpMax = 0;
            try { mpMax = c.GetMaxMP(true); } catch { }
            if (mpMax > 0) s += ", MP " + c.GetMP() + " of " + mpMax;
            return s;
        }
    }
}
