// Stand-in for UnityEngine (with UnityEngine.UI and UnityEngine.EventSystems): the members the plug-in uses, plain. Not Unity.
// Host knobs: Time.* static fields (advance them each frame), Application.dataPath and Application.quitRequested (set by
// Quit), AudioSource.played (what PlayOneShot played), Resources.assets (what Resources.Load finds), EventSystem.current,
// GameObject.activeSelf, and on a Graphic its canvas, canvasRenderer, rectTransform and color.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Live components (and other objects registered by AddComponent), in creation order; FindObject(s)OfType search it.
        public static readonly List<Object> live = new List<Object>();
        static int nextId;
        readonly int instanceId = ++nextId;
        public string name;
        public int GetInstanceID() => instanceId;
        public static T FindObjectOfType<T>() where T : Object { foreach (var o in live) if (o is T t) return t; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object { var r = new List<T>(); foreach (var o in live) if (o is T t) r.Add(t); return r.ToArray(); }
        // Removes a component from the live list and its GameObject, or a GameObject with all its components.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) { foreach (var c in go.components) live.Remove(c); go.components.Clear(); }
            else if (obj is Component c && c.gameObject != null) c.gameObject.components.Remove(c);
            live.Remove(obj);
        }
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class Component : Object { public GameObject gameObject; }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && (gameObject == null || gameObject.activeSelf);
    }

    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        public readonly List<Component> components = new List<Component>();
        public bool activeSelf = true;
        public GameObject(string name) { this.name = name; }
        // Creates the component, attaches and registers it, then calls its Awake (any visibility) as Unity does.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this; c.name = name;
            components.Add(c); live.Add(c);
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null) { awake.Invoke(c, null); break; }
            }
            return c;
        }
        public T GetComponent<T>() where T : class { foreach (var c in components) if (c is T t) return t; return null; }
    }

    public class Transform : Component { }
    public class RectTransform : Transform { public Rect rect; }

    public struct Rect { public float width, height; }

    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int xMin => Math.Min(x, x + width);
        public int xMax => Math.Max(x, x + width);
        public int yMin => Math.Min(y, y + height);
        public int yMax => Math.Max(y, y + height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        // Min edges inside, max edges outside.
        public bool Contains(Vector2Int p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ")";
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public override bool Equals(object other) => other is Vector2Int v && v == this;
        public override int GetHashCode() => x ^ (y << 16);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    // Plain static fields: the host advances them each frame.
    public static class Time
    {
        public static float time, unscaledDeltaTime, realtimeSinceStartup;
        public static float timeScale = 1f;
    }

    public static class Application
    {
        public static bool isFocused = true;
        public static string dataPath = "";
        public static string version = "stand-in";
        public static string unityVersion = "stand-in";
        // Set by Quit; the host reads it and stops.
        public static bool quitRequested;
        public static void Quit() { quitRequested = true; }
    }

    // Unity's key codes for the keys the plug-in names (letters and digits as runs, since it maps them by offset).
    public enum KeyCode
    {
        None = 0, Return = 13, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279, PageUp = 280, PageDown = 281
    }

    public struct Color { public float r, g, b, a; }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float[] data;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        // Copies interleaved samples in from the given frame; what does not fit is left out.
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n > 0) Array.Copy(data, 0, this.data, at, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public struct Played { public AudioClip clip; public float volume, panStereo, pitch, at; }
        // Everything PlayOneShot played, in order (at = Time.realtimeSinceStartup then).
        public readonly List<Played> played = new List<Played>();
        public bool playOnAwake = true, loop, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public float spatialBlend, volume = 1f, panStereo, pitch = 1f;
        // Busy until then (Time.realtimeSinceStartup): a clip's length after its start, stretched by pitch.
        public float playingUntil = -1f;
        public bool isPlaying => Time.realtimeSinceStartup < playingUntil;
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            played.Add(new Played { clip = clip, volume = volumeScale, panStereo = panStereo, pitch = pitch, at = Time.realtimeSinceStartup });
            playingUntil = Math.Max(playingUntil, Time.realtimeSinceStartup + clip.length / (pitch > 0f ? pitch : 1f));
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
    }

    public static class AudioSettings { public static int outputSampleRate = 48000; }

    public class TextAsset : Object { public string text; }

    public static class Resources
    {
        // What Load finds, by path; the host fills it.
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) ? o as T : null;
    }

    public class Canvas : Behaviour { }

    public class CanvasRenderer : Component
    {
        public bool cull;
        public float inheritedAlpha = 1f;
        public float GetInheritedAlpha() => inheritedAlpha;
    }
}

namespace UnityEngine.UI
{
    // canvas, canvasRenderer and rectTransform are plain fields: a Graphic counts as drawn when the host gives it a canvas and a rect with size.
    public class Graphic : Behaviour
    {
        public Canvas canvas;
        public CanvasRenderer canvasRenderer = new CanvasRenderer();
        public RectTransform rectTransform = new RectTransform();
        public Color color = new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }
    public class Text : Graphic { public string text; }
    public class Selectable : Behaviour { }
    public class InputField : Selectable { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}
