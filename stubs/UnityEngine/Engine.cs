// Stand-in for the rest of UnityEngine that the scripts call: logging, application state, resources, JSON,
// gizmos, attributes, and components and assets that keep what they are given (no renderer, no audio device).
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Write(LogType.Log, message);
        public static void LogWarning(object message, Object context = null) => Write(LogType.Warning, message);
        public static void LogError(object message, Object context = null) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            Console.WriteLine($"[{type}] {message}");
            Application.Log(message?.ToString(), type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>True unless the host sets edit mode.</summary>
        public static bool isPlaying { get; set; } = true;

        /// <summary>The scenes in the build, as the host sets them.</summary>
        public static readonly List<string> scenesInBuild = new List<string>();

        public static bool CanStreamedLevelBeLoaded(string levelName) => scenesInBuild.Contains(levelName);

        /// <summary>
        /// Listeners always get an empty stack trace here, while Unity passes the call stack for
        /// the message.
        /// </summary>
        internal static void Log(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);

        internal static void Reset()
        {
            isPlaying = true;
            scenesInBuild.Clear();
            logMessageReceived = null;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These sizes are fixed here; in Unity they follow the current window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) ? asset as T : null;

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // Any path gives a new object named after it, kept for later calls. Unity returns only
            // its real built-in resources and gives null for an unknown path.
            if (!builtin.TryGetValue(path, out var resource)) builtin[path] = resource = new T { name = path };
            return (T)resource;
        }

        /// <summary>The host puts an asset in Resources; a GameObject becomes a prefab, out of the scene.</summary>
        public static void Add(string path, Object asset)
        {
            if (asset is GameObject prefab) Host.scene.Remove(prefab);
            assets[path] = asset;
        }

        internal static void Reset() => assets.Clear();
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// Parsing uses System.Text.Json, which also sets public properties; Unity's JsonUtility
        /// fills serialized fields only.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    public static class Gizmos
    {
        public struct Shape
        {
            public string kind;
            public Vector3 from, to;
            public float radius;
            public Color color;
        }

        /// <summary>What was drawn this frame.</summary>
        public static readonly List<Shape> drawn = new List<Shape>();
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) => drawn.Add(new Shape { kind = "line", from = from, to = to, color = color });
        public static void DrawSphere(Vector3 center, float radius) => drawn.Add(new Shape { kind = "sphere", from = center, radius = radius, color = color });
    }

    public static class SystemInfo
    {
        /// <summary>No graphics device runs here.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    /// <summary>Stands where the scripts look for it, in UnityEngine; readbacks finish on the next frame without error.</summary>
    public struct AsyncGPUReadbackRequest
    {
        readonly int frame;
        internal AsyncGPUReadbackRequest(int frame) => this.frame = frame;
        public bool done => Time.frameCount > frame;
        public bool hasError => false;
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                // Ids count up from 1 in the order names are first asked for, so they differ from
                // Unity's ids.
                if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class SerializeField : Attribute { }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
    public sealed class ExecuteAlways : Attribute { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Both matrices stay identity until assigned. Unity computes them from the camera's
        /// transform and settings until a script sets them.
        /// </summary>
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public Matrix4x4 worldToCameraMatrix { get; set; } = Matrix4x4.identity;
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }

        internal override Object Clone() => new Material(this);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        readonly Dictionary<int, Dictionary<int, Color>> blocks = new Dictionary<int, Dictionary<int, Color>>();
        Material[] used = new Material[0];
        bool instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])used.Clone();
            set { used = (Material[])value.Clone(); instanced = false; }
        }

        /// <summary>The first read copies the shared materials for this renderer alone, which then draws with the copies.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced) used = Array.ConvertAll(used, m => m ? Instantiate(m) : m);
                instanced = true;
                return (Material[])used.Clone();
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.colors.Clear();
            if (!blocks.TryGetValue(materialIndex, out var kept)) return;
            foreach (var pair in kept) properties.colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            blocks[materialIndex] = new Dictionary<int, Color>(properties.colors);
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 = 4 }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        /// <summary>There is no GPU memory to free here.</summary>
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }

    public class Font : Object { }
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Nothing is heard, and isPlaying stays true once set, even for a clip that is not looped.
        /// In Unity it turns false when such a clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }
}
