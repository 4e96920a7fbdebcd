/*
 * Stand-in for the UnityEngine engine that the game runs on: objects that exist until the world
 * is reset (destroyed ones compare equal to null, as in Unity), game objects with components,
 * MonoBehaviours with Awake/Start/Update/OnGUI, coroutines (WaitForSeconds, nested IEnumerators)
 * run on a simulated clock that the host advances through Simulation, maths, audio clips and
 * sources that print what they play, and an IMGUI label that prints what the screen shows
 * whenever it changes. Plain code written from the plug-in's calls; not Unity itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>Base of everything the engine owns; an object lives until Simulation.Reset.</summary>
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;

        protected Object() { All.Add(this); }

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name; }

        /// <summary>Scene objects only (game objects and components), not assets.</summary>
        public static Object FindObjectOfType(Type type) { return Scene(type).FirstOrDefault(); }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Scene(typeof(T)).Cast<T>().ToArray(); }
        /// <summary>
        /// This stub does nothing here, where Unity would keep the object alive across scene loads;
        /// in this stub every object lives until Simulation.Reset anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        private static IEnumerable<Object> Scene(Type type)
        {
            return All.Where(o => !o.Destroyed && type.IsInstanceOfType(o) && (o is GameObject || o is Component)).ToList();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !(o is null) && !o.Destroyed; }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return _id; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.All.Where(o => !o.Destroyed).OfType<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public GameObject(string name = "New Game Object") { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Creates the component and runs its Awake at once; Start runs on the next frame.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) Simulation.Added(mb);
            return c;
        }
        public T GetComponent<T>() where T : Component { return _components.OfType<T>().FirstOrDefault(); }
        /// <summary>
        /// The name is matched exactly against every live game object, with no hierarchy path
        /// lookup. Unity's GameObject.Find treats a name containing '/' as a path and returns only
        /// active objects.
        /// </summary>
        public static GameObject Find(string name) { return Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) { Seconds = seconds; }
        internal readonly float Seconds;
    }

    /// <summary>A running coroutine: a stack of enumerators, the innermost on top.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal double WakeAt;
        internal bool Done;

        /// <summary>Runs until the next wait; a yielded IEnumerator runs nested, as in Unity.</summary>
        internal void Step()
        {
            try
            {
                while (Stack.Count > 0)
                {
                    IEnumerator top = Stack.Peek();
                    if (!top.MoveNext()) { Stack.Pop(); continue; }
                    object y = top.Current;
                    if (y is IEnumerator inner) { Stack.Push(inner); continue; }
                    // A yielded Coroutine, or any value other than an IEnumerator or
                    // WaitForSeconds, resumes the routine on the next frame. Unity instead waits
                    // until a yielded Coroutine has finished.
                    WakeAt = y is WaitForSeconds w ? Simulation.Now + w.Seconds : Simulation.Now;
                    return;
                }
            }
            catch (Exception e) { Console.WriteLine("[Error  :Unity] Coroutine failed: " + e); }
            Done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            c.Step();
            if (!c.Done) Simulation.Coroutines.Add(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in Simulation.Coroutines.Where(c => c.Owner == this)) c.Done = true; }
    }

    public static class Time
    {
        public static float time { get { return (float)Simulation.Now; } }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The stand-in's clock and frame loop, driven by the host: each frame advances the clock, runs
    /// pending Starts, Update on every behaviour, due coroutines, then OnGUI, and prints the labels
    /// on screen when they change.
    /// </summary>
    public static class Simulation
    {
        public const float FrameSeconds = 0.1f;
        internal static double Now;
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
        private static string _screen = "";

        internal static void Added(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            Unstarted.Add(mb);
            Call(mb, "Awake");
        }

        /// <summary>Destroys every object and coroutine and sets the clock back to 0.</summary>
        public static void Reset()
        {
            foreach (var o in Object.All) o.Destroyed = true;
            Object.All.Clear();
            Coroutines.Clear(); Behaviours.Clear(); Unstarted.Clear();
            Now = 0; _screen = "";
        }

        /// <summary>Runs frames until the clock has moved on by the given seconds.</summary>
        public static void Advance(float seconds)
        {
            double end = Now + seconds;
            do Frame((float)Math.Min(FrameSeconds, end - Now)); while (end - Now > 1e-6);
        }

        public static void Frame(float dt)
        {
            Now += dt;
            Time.deltaTime = dt;
            // Start runs on the first frame even when the behaviour is disabled. Unity holds Start
            // back until the script is first enabled.
            foreach (var mb in Unstarted.ToList()) { Unstarted.Remove(mb); if (mb) Call(mb, "Start"); }
            foreach (var mb in Behaviours.ToList()) if (mb && mb.enabled) Call(mb, "Update");
            foreach (var c in Coroutines.ToList())
                if (!c.Done && c.Owner && Now + 1e-6 >= c.WakeAt) c.Step();
            Coroutines.RemoveAll(c => c.Done || !c.Owner);
            GUI.Drawn.Clear();
            // OnGUI is called once per frame. Unity calls it several times per frame, once for
            // each GUI event such as layout and repaint.
            foreach (var mb in Behaviours.ToList()) if (mb && mb.enabled) Call(mb, "OnGUI");
            string screen = string.Join("; ", GUI.Drawn);
            if (screen != _screen) Console.WriteLine("[screen] " + (screen.Length == 0 ? "(nothing drawn)" : screen));
            _screen = screen;
        }

        private static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + method + " failed: " + e.InnerException); }
                return;
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z); }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Exp(float p) { return (float)Math.Exp(p); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed 1920 by 1080 that code can set. In Unity, Screen.width and
        /// Screen.height are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Immediate-mode labels; Simulation prints what a frame drew when it changes.</summary>
    public static class GUI
    {
        internal static readonly List<string> Drawn = new List<string>();
        public static void Label(Rect position, string text)
        {
            string corner = (position.y + position.height / 2 < Screen.height / 2f ? "top" : "bottom") + "-" +
                            (position.x + position.width / 2 < Screen.width / 2f ? "left" : "right");
            Drawn.Add(string.Format("{0} at ({1:0}, {2:0}): {3}", corner, position.x, position.y, text));
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency == 0 ? 0f : (float)samples / frequency; } }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Prints each one-shot it plays with where and how it would be heard.</summary>
    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        /// <summary>
        /// The one-shot is only printed. It prints even when the source is disabled, where Unity
        /// would refuse to play it, and it ignores the mixer group, rolloff mode and Doppler level.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Console.WriteLine("[sound] {0} ({1:0.00} s) volume {2:0.00}, {3}", clip.name, clip.length, volumeScale,
                spatialBlend > 0f ? string.Format("3D at {0}, full within {1:0} m, silent past {2:0} m", transform.position, minDistance, maxDistance) : "2D");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
