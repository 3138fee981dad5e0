// Stand-in for the Unity engine: Application, Screen, Time, Debug, PlayerPrefs, Resources, art
// objects (Texture2D, Sprite, Font, Shader, Material), JsonUtility, the clipboard and scenes.
// There is no renderer; art is loaded so that callers can read its size and pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsEditor, WindowsPlayer, OSXPlayer, LinuxPlayer, Android, IPhonePlayer }
    public enum ScreenOrientation { Portrait, LandscapeLeft, LandscapeRight, AutoRotation }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public static class Application
    {
        /// <summary>The environment variable that holds the data folder, one per client on a machine.</summary>
        public const string DataFolderVariable = "PROJECT_MOMENTUM_DATA";

        public static bool isMobilePlatform => false;
        public static bool isPlaying => true;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Unity derives this path from the company and product names. Here it comes from the
        /// data-folder environment variable, or else a fixed folder under local application data,
        /// and the folder is created on each read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (string.IsNullOrWhiteSpace(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectMomentum");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Unity reads this from the player settings. Here it is the client assembly's
        /// informational version before any '+', else its three-part assembly version, else 0.0.0.
        /// </summary>
        public static string version
        {
            get
            {
                var client = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ProjectMomentum.Client");
                var info = client?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                return info?.Split('+')[0] ?? client?.GetName().Version?.ToString(3) ?? "0.0.0";
            }
        }

        /// <summary>
        /// Only sets World.QuitRequested, whereas Unity shuts the player down.
        /// </summary>
        public static void Quit() => World.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static Rect safeArea => new Rect(0, 0, width, height);

        /// <summary>
        /// The change applies at once, whereas Unity applies a resolution change only after the
        /// current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

        internal static void Reset() => SetResolution(1280, 720, false);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0;
            frameCount = 0;
        }
    }

    public static class Debug
    {
        /// <summary>Every line logged since the world was last reset, for the host and the tests.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo { get; set; } = true;

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("warning: ", message);
        public static void LogError(object message) => Write("error: ", message);
        public static void LogException(Exception exception) => Write("exception: ", exception);

        private static void Write(string prefix, object message)
        {
            lock (Lines) Lines.Add(message?.ToString());
            if (Echo) Console.Error.WriteLine("[log] " + prefix + message);
        }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain in-memory string, whereas Unity's systemCopyBuffer reads and writes the
        /// operating system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                return values;
            }
        }

        internal static void Reset() => values = null;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        /// <summary>
        /// Values reach the file only when Save is called; Unity also writes preferences to disk
        /// when the application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        internal static Texture2D FromPng(byte[] png)
        {
            var image = StbImageSharp.ImageResult.FromMemory(png, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height);
            // PNG rows run top to bottom; Unity's texture rows run bottom to top.
            for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
                int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                texture.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
            return texture;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }


        /// <summary>
        /// The pivot argument is dropped here, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture?.name };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new Shader, whereas Unity's Shader.Find returns null when no shader has
        /// that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Shader shader { get; set; }
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
    }

    /// <summary>Named only: overlay canvases need no camera.</summary>
    public class Camera : Behaviour { }

    public static class Resources
    {
        /// <summary>The Resources folder copied beside the client's assemblies.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            var folder = Path.Combine(Root, Path.GetDirectoryName(path) ?? string.Empty);
            if (!Directory.Exists(folder)) return null;
            var file = Directory.GetFiles(folder, Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault();
            if (file == null) return null;
            object loaded = null;
            var name = Path.GetFileNameWithoutExtension(file);
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // Only PNG files as Texture2D or Sprite, and TTF or OTF files as Font, load here;
            // anything else gives null, where Unity loads any asset of the requested type.
            if (extension == ".png" && (typeof(T) == typeof(Texture2D) || typeof(T) == typeof(Sprite)))
            {
                var texture = Texture2D.FromPng(File.ReadAllBytes(file));
                texture.name = name;
                loaded = typeof(T) == typeof(Texture2D)
                    ? texture
                    : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            }
            else if ((extension == ".ttf" || extension == ".otf") && typeof(T) == typeof(Font)) loaded = new Font(name);
            return loaded as T;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf" ? new Font(path) as T : null;
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                // JsonUtility reads and writes public fields only.
                Modifiers = { info => { foreach (var p in info.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList()) info.Properties.Remove(p); } }
            }
        };

        public static string ToJson(object value) => ToJson(value, false);

        public static string ToJson(object value, bool prettyPrint)
        {
            if (value == null) return string.Empty;
            return JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions(Options) { WriteIndented = prettyPrint });
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var value = JsonSerializer.Deserialize(json, type, Options);
                FillArrays(value, 0);
                return value;
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // Unity's serializer never leaves an array field null; nested objects stay as sent.
        private static void FillArrays(object value, int depth)
        {
            if (value == null || depth > 32 || value is string || value.GetType().IsPrimitive) return;
            if (value is Array array)
            {
                foreach (var item in array) FillArrays(item, depth + 1);
                return;
            }
            foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var current = field.GetValue(value);
                if (current == null && field.FieldType.IsArray) field.SetValue(value, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                else if (current != null && !field.FieldType.IsValueType) FillArrays(current, depth + 1);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => name != null && SceneManager.loaded.Contains(name);
    }

    /// <summary>
    /// Scenes by name. The project ships no engine scenes, so a load gives an empty loaded scene.
    /// </summary>
    public static class SceneManager
    {
        internal static readonly HashSet<string> loaded = new HashSet<string>();
        internal static void Reset() => loaded.Clear();
        public static Scene GetSceneByName(string name) => new Scene { name = name };
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // The mode is ignored, so a Single load here leaves other scenes loaded, while Unity
            // unloads them.
            World.Post(() => { loaded.Add(name); op.Finish(); });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            World.Post(() => { loaded.Remove(scene.name); op.Finish(); });
            return op;
        }

        /// <summary>
        /// Only reports whether the scene is loaded and records no active scene, unlike Unity,
        /// which makes it the active scene.
        /// </summary>
        public static bool SetActiveScene(Scene scene) => scene.isLoaded;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
