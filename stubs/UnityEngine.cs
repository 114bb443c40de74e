// Stand-in for the Unity engine (plain): just enough of UnityEngine and its Video, InputSystem and
// Rendering parts for the plug-in to run outside the game. Nothing is drawn, played or decoded;
// Engine.Step is the host's frame step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        internal object MemberwiseCopy() => MemberwiseClone();
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        /// <summary>
        /// Only GameObjects can be cloned here, because any other Object fails the cast, and
        /// worldPositionStays is ignored. Unity clones any Object and uses the flag when parenting.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)(Object)((GameObject)(Object)original).Clone(parent, "(Clone)");
        /// <summary>
        /// Destruction is immediate here, with OnDisable and OnDestroy run at once. Unity delays it
        /// until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject g)
            {
                g.destroyed = true;
                GameObject.all.Remove(g);
                g.transform.SetParent(null);
                foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in g.components.ToArray()) Destroy(component);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b) { if (b.enabled) Call(b, "OnDisable"); Call(b, "OnDestroy"); }
            }
            obj.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target) { } // no scene is ever unloaded here
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        // The engine calls its messages by name, private ones too, on the class or a base class.
        internal static void Call(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
                if (type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } method)
                {
                    method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component
    {
        bool on = true;
        /// <summary>
        /// Turning a behaviour on never sends OnEnable here; Unity sends it for an object that is
        /// active.
        /// </summary>
        public bool enabled { get => on; set { if (on && !value && this is MonoBehaviour) Call(this, "OnDisable"); on = value; } }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public GameObject(string name) : this(name, true) { }
        // Assets loaded from a bundle are not in the scene: no frame reaches them.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            if (inScene) all.Add(this);
        }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, activating or deactivating sends no OnEnable or OnDisable messages.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once even on an inactive object, and OnEnable and Start never run.
            // Unity waits to call Awake until the object is active, then calls OnEnable, and calls
            // Start before the first Update.
            if (component is MonoBehaviour) Call(component, "Awake");
            return component;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => includeInactive || activeInHierarchy
            ? components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
            : new T[0];
        internal GameObject Clone(Transform parent, string suffix)
        {
            var copy = new GameObject(name + suffix) { layer = layer, active = active };
            copy.transform.CopyFrom(transform);
            copy.transform.SetParent(parent);
            foreach (var component in components.Where(c => c is not Transform))
            {
                // Components are shallow copies: their reference fields still point at the
                // original's objects, and no Awake runs. Unity remaps references inside the cloned
                // hierarchy and calls Awake on the new behaviours.
                var clone = (Component)component.MemberwiseCopy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform, "");
            return copy;
        }
    }

    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new();
        Transform() { }
        // World position and rotation are stored as set; children do not follow their parent.
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public bool IsChildOf(Transform parent) => this == parent || this.parent != null && this.parent.IsChildOf(parent);
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        internal void CopyFrom(Transform t)
        {
            position = t.position; rotation = t.rotation;
            localPosition = t.localPosition; localRotation = t.localRotation; localScale = t.localScale;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
    }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen { get; set; } }
    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class Camera : Behaviour { public int cullingMask { get; set; } = -1; }
    public class Animation : Behaviour { }
    public class Animator : Behaviour
    {
        // No humanoid avatar here: a bone is the child named after it.
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());
    }
    /// <summary>
    /// Only finger bones are listed here, and their numbers differ from Unity's enum, which begins
    /// with Hips.
    /// </summary>
    public enum HumanBodyBones
    {
        LeftIndexIntermediate, LeftIndexDistal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingIntermediate, LeftRingDistal, LeftLittleIntermediate, LeftLittleDistal,
        RightIndexIntermediate, RightIndexDistal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingIntermediate, RightRingDistal, RightLittleIntermediate, RightLittleDistal,
    }

    public class Shader : Object
    {
        internal readonly string[] properties;
        /// <summary>
        /// Unity has no public Shader constructor. Here the listed names are all that HasProperty
        /// can answer true for.
        /// </summary>
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
    }
    public class Texture : Object { }
    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// The size and depth are not kept and no pixels are stored; Unity's texture holds its
        /// width, height and contents.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { }
        public bool Create() => true;
        public void Release() { }
    }
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values;
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; values = new(); }
        public Material(Material source) { name = source.name; shader = source.shader; values = new(source.values); }
        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        T Get<T>(string property) => values.TryGetValue(property, out var value) ? (T)value : default;
        public Texture GetTexture(string property) => Get<Texture>(property);
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Color GetColor(string property) => Get<Color>(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public float GetFloat(string property) => Get<float>(property);
        public void SetFloat(string property, float value) => values[property] = value;
        public void EnableKeyword(string keyword) => values[keyword] = true;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool legacy { get; set; }
        public bool isHumanMotion { get; internal set; }
        public void SampleAnimation(GameObject go, float time) { } // the placeholder clips move no bones
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int frequency { get; internal set; }
        public float length => (float)samples / frequency;
        /// <summary>
        /// The channel count and the stream flag are ignored; Unity keeps the channel count on the
        /// clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, frequency = frequency };
    }
    public enum AudioRolloffMode { Linear }
    /// <summary>
    /// Only Engine.Step moves this clock here; in Unity it follows the audio output.
    /// </summary>
    public static class AudioSettings { public static double dspTime { get; internal set; } }
    public sealed class AudioSource : Behaviour
    {
        double start = double.NaN; // the DSP time that playback starts at; NaN while stopped
        int from;
        public bool playOnAwake, loop;
        public AudioClip clip;
        public float volume = 1, spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500;
        public AudioRolloffMode rolloffMode;
        public int priority = 128;
        bool Started => AudioSettings.dspTime >= start;
        public bool isPlaying => Started && timeSamples < clip.samples;
        // Once started, the position runs on with the DSP clock at the clip's rate.
        public int timeSamples
        {
            get => Started ? from + (int)((AudioSettings.dspTime - start) * clip.frequency) : from;
            set { from = value; if (Started) start = AudioSettings.dspTime; }
        }
        public void PlayScheduled(double time) => start = time;
        public void Stop() { start = double.NaN; from = 0; }
    }

    public sealed class AssetBundle : Object
    {
        Dictionary<string, string[]> assets;
        // The placeholder format: one asset a line, "path;Type;name=value;...", where a GameObject's
        // pairs are its children, each with a renderer of the named type and a blank material.
        public static AssetBundle LoadFromFile(string path) => File.Exists(path)
            ? new() { name = Path.GetFileName(path), assets = File.ReadLines(path).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split(';')).ToDictionary(f => f[0]) }
            : null;
        public T LoadAsset<T>(string path) where T : Object => LoadAssetWithSubAssets<T>(path).FirstOrDefault();
        /// <summary>
        /// Every load builds a fresh object, while Unity returns the same instance for an asset
        /// already loaded from the bundle.
        /// </summary>
        public T[] LoadAssetWithSubAssets<T>(string path) where T : Object =>
            assets.TryGetValue(path, out var fields) && Build(path, fields) is T asset ? new[] { asset } : new T[0];
        /// <summary>
        /// The argument is ignored and loaded objects survive. In Unity, passing true also destroys
        /// the objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
        static Object Build(string path, string[] fields)
        {
            var type = Type.GetType("UnityEngine." + fields[1]);
            var pairs = fields.Skip(2).Select(f => f.Split('='));
            if (type == typeof(GameObject))
            {
                var root = new GameObject(Path.GetFileNameWithoutExtension(path), false);
                foreach (var pair in pairs)
                {
                    var child = new GameObject(pair[0], false);
                    child.transform.SetParent(root.transform);
                    ((Renderer)child.AddComponent(Type.GetType("UnityEngine." + pair[1]))).sharedMaterial = new Material(new Shader("Placeholder")) { name = "blank" };
                }
                return root;
            }
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = Path.GetFileNameWithoutExtension(path);
            foreach (var pair in pairs)
            {
                var property = type.GetProperty(pair[0]);
                property.SetValue(asset, Convert.ChangeType(pair[1], property.PropertyType, CultureInfo.InvariantCulture));
            }
            return asset;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360;
            float s = (float)Math.Sin(half);
            return new(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }
        // Z, then X, then Y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w, sign = dot < 0 ? -1 : 1;
            double angle = Math.Acos(Math.Min(1, sign * dot)), sin = Math.Sin(angle);
            float ka = sin < 1e-5 ? 1 - t : (float)(Math.Sin((1 - t) * angle) / sin);
            float kb = sign * (sin < 1e-5 ? t : (float)(Math.Sin(t * angle) / sin));
            return new(ka * a.x + kb * b.x, ka * a.y + kb * b.y, ka * a.z + kb * b.z, ka * a.w + kb * b.w);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new(p.x, p.y, p.z);
        }
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
        public static Color black => new(0, 0, 0);
        public static Color white => new(1, 1, 1);
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        internal bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }
    public static class Mathf
    {
        public static float Repeat(float t, float length) => Math.Max(0, Math.Min(length, t - (float)Math.Floor(t / length) * length));
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Clamp01(float value) => Math.Max(0, Math.Min(1, value));
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }
    public enum CursorLockMode { None, Locked }
    public static class Cursor { public static CursorLockMode lockState { get; set; } }
    // Draws into a list that the host can print; a button is pressed by a click the host put there.
    public static class GUI
    {
        public static readonly List<string> drawn = new();
        public static Vector2? click;
        public static void Box(Rect position, string text) => drawn.Add("[box] " + text);
        public static void Label(Rect position, string text) => drawn.Add(text);
        public static bool Button(Rect position, string text)
        {
            drawn.Add("[button] " + text);
            return click is { } c && position.Contains(c);
        }
    }

    // The host's frame step: the clocks advance, then Update, LateUpdate and OnGUI run on every live,
    // enabled behaviour, and the frame's input is cleared.
    public static class Engine
    {
        public static void Step(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.realtimeSinceStartupAsDouble += seconds;
            AudioSettings.dspTime += seconds;
            GUI.drawn.Clear();
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var behaviour in GameObject.all.ToArray().SelectMany(g => g.components.ToArray()).OfType<Behaviour>())
                    if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Object.Call(behaviour, message);
            InputSystem.Keyboard.current = new();
            InputSystem.Mouse.current = new();
            GUI.click = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// These are plain writable fields here; in the Input System they are read-only properties
    /// derived from device state.
    /// </summary>
    public sealed class KeyControl { public bool wasPressedThisFrame, isPressed; }
    public sealed class Keyboard
    {
        public static Keyboard current = new();
        public readonly KeyControl f9Key = new(), f10Key = new(), leftAltKey = new(), rightAltKey = new();
    }
    public sealed class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }
    public sealed class Mouse
    {
        public static Mouse current = new();
        public readonly Vector2Control delta = new();
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { Url }
    public enum VideoRenderMode { RenderTexture }
    public enum VideoAudioOutputMode { None }
    // Reads only the movie header: no frame is decoded.
    public sealed class VideoPlayer : Behaviour
    {
        double position, seekAt = -1;
        public bool playOnAwake, isLooping, waitForFirstFrame;
        public VideoSource source;
        public string url;
        public VideoRenderMode renderMode;
        public RenderTexture targetTexture;
        public VideoAudioOutputMode audioOutputMode;
        public event Action<VideoPlayer, string> errorReceived;
        public event Action<VideoPlayer> seekCompleted;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool canSetTime => isPrepared;
        public double length { get; private set; }
        // Setting the time seeks; the seek completes on the next frame.
        public double time { get => position; set { position = value; seekAt = Time.realtimeSinceStartupAsDouble; } }
        public void Prepare()
        {
            // Preparation finishes at once here and only reads the length. Unity prepares in the
            // background, so isPrepared becomes true on a later frame.
            try { length = MovieLength(File.ReadAllBytes(new Uri(url).LocalPath)); isPrepared = true; }
            catch (Exception e) { errorReceived?.Invoke(this, e.Message); }
        }
        /// <summary>
        /// Play does nothing before preparation here, while Unity's Play prepares the video first
        /// when needed.
        /// </summary>
        public void Play() => isPlaying = isPrepared;
        public void Pause() => isPlaying = false;
        public void Stop() { isPlaying = isPrepared = false; position = 0; }
        void Update()
        {
            // Playback never stops at the end here; Unity stops a non-looping video there and
            // raises loopPointReached.
            if (isPlaying) position += Time.unscaledDeltaTime;
            if (seekAt >= 0 && Time.realtimeSinceStartupAsDouble > seekAt) { seekAt = -1; seekCompleted?.Invoke(this); }
        }
        // The MP4 movie header box (moov/mvhd) holds the time scale and the duration, big-endian.
        static double MovieLength(byte[] data)
        {
            ulong Read(int at, int count) { ulong value = 0; for (int i = 0; i < count; i++) value = value << 8 | data[at + i]; return value; }
            for (int at = 0; at + 8 <= data.Length;)
            {
                string type = Encoding.ASCII.GetString(data, at + 4, 4);
                if (type == "moov") { at += 8; continue; }
                if (type == "mvhd")
                {
                    bool wide = data[at + 8] == 1;
                    int scale = at + (wide ? 28 : 20);
                    return (double)Read(scale + 4, wide ? 8 : 4) / Read(scale, 4);
                }
                int size = (int)Read(at, 4);
                if (size < 8) break;
                at += size;
            }
            throw new InvalidDataException("No movie header");
        }
    }
}
