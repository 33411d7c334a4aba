// Stand-in for the Unity engine: Application, Screen, PlayerPrefs, Resources and the asset types they hand out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Application, Screen, PlayerPrefs and Resources keep their state in static fields and read
    /// the environment and the local file system in place of an engine, so the display size,
    /// preferences and loaded assets come from environment variables, a JSON file under
    /// persistentDataPath and the Resources folder beside the program.
    /// </summary>
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public struct Resolution { public int width { get; set; } public int height { get; set; } }

    public class Application
    {
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool isMobilePlatform => false;
        /// <summary>
        /// Always LinuxPlayer, on any host, where Unity reports the platform the player actually
        /// runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The player's version: the game assembly's informational version (the build's Version).</summary>
        public static string version
        {
            get
            {
                var v = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0";
                int plus = v.IndexOf('+'); return plus >= 0 ? v.Substring(0, plus) : v;
            }
        }
        /// <summary>UNITY_PERSISTENT_DATA_PATH, else the engine's Linux default under ~/.config/unity3d.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrWhiteSpace(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Quarador", "Quarador");
                Directory.CreateDirectory(path); return Path.GetFullPath(path);
            }
        }
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);
        /// <summary>
        /// Unity opens the URL in the system's browser; here it is only written to standard error.
        /// </summary>
        public static void OpenURL(string url) => Console.Error.WriteLine("[open url] " + url);
    }

    /// <summary>The display: 1280x720 unless UNITY_SCREEN_SIZE (WIDTHxHEIGHT, e.g. 1080x1920 for a phone) says otherwise; taller than wide is portrait.</summary>
    public sealed class Screen
    {
        static int w = Size(0, 1280), h = Size(1, 720);
        static int Size(int part, int fallback) { var p = Environment.GetEnvironmentVariable("UNITY_SCREEN_SIZE")?.Split('x'); return p?.Length == 2 && int.TryParse(p[part], out var v) && v > 0 ? v : fallback; }
        static bool full;
        public static int width => w;
        public static int height => h;
        public static Rect safeArea => new(0, 0, w, h);
        /// <summary>
        /// Fixed at 1920x1080, where Unity reports the monitor's current mode; setting fullScreen
        /// to true switches to this size.
        /// </summary>
        public static Resolution currentResolution => new() { width = 1920, height = 1080 };
        public static bool fullScreen { get => full; set { if (value == full) return; var r = value ? currentResolution : new Resolution { width = w, height = h }; SetResolution(r.width, r.height, value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed); } }
        public static ScreenOrientation orientation { get; set; } = h > w ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft;
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { w = Math.Max(1, width); h = Math.Max(1, height); full = fullscreenMode != FullScreenMode.Windowed; }
    }

    /// <summary>Preferences kept in a JSON file under persistentDataPath, written on Save and at quit.</summary>
    public class PlayerPrefs
    {
        [Serializable] class Entry { public string key, kind, value; }
        [Serializable] class Store { public List<Entry> entries = new(); }
        static Dictionary<string, (string kind, string value)> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, (string kind, string value)> Values
        {
            get
            {
                if (values != null) return values;
                values = new();
                try { if (System.IO.File.Exists(File)) foreach (var e in JsonUtility.FromJson<Store>(System.IO.File.ReadAllText(File))?.entries ?? new()) values[e.key] = (e.kind, e.value); }
                catch (Exception) { Debug.LogWarning("PlayerPrefs could not be read; starting empty."); }
                Application.quitting += Save;
                return values;
            }
        }
        static string Inv(IFormattable v) => v.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void SetString(string key, string value) => Values[key] = ("string", value ?? "");
        public static void SetInt(string key, int value) => Values[key] = ("int", Inv(value));
        public static void SetFloat(string key, float value) => Values[key] = ("float", value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v.kind == "string" ? v.value : defaultValue;
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v.kind == "int" && int.TryParse(v.value, out var i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v.kind == "float" && float.TryParse(v.value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        public static void Save()
        {
            var store = new Store { entries = Values.Select(p => new Entry { key = p.Key, kind = p.Value.kind, value = p.Value.value }).ToList() };
            System.IO.File.WriteAllText(File, JsonUtility.ToJson(store, true));
        }
    }

    public class TextAsset : Object
    {
        readonly string content;
        public TextAsset(string text) { content = text ?? ""; }
        public string text => content;
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(content);
    }

    public sealed class Font : Object { public Font() { } public Font(string name) { this.name = name; } }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17 }

    public class Texture : Object
    {
        int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; pixels = new Color[Math.Max(0, width * height)]; }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white) return white; white = new Texture2D(4, 4); var p = new Color[16]; Array.Fill(p, Color.white); white.SetPixels(p); return white; } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Coordinates outside the texture give clear here, where Unity clamps or repeats them by
        /// the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : Color.clear;
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, colors.Length); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Unity uploads the pixels to the GPU here; nothing is drawn in this stub, so this does
        /// nothing.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;
        public Bounds bounds => new(new Vector3((.5f - pivot.x / Math.Max(1, rect.width)) * rect.width / pixelsPerUnit, (.5f - pivot.y / Math.Max(1, rect.height)) * rect.height / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    /// <summary>Loads from the Resources folder copied beside the program: text as TextAsset, images (their PNG size) as Texture2D or Sprite, fonts, materials, ScriptableObjects from JSON.</summary>
    public sealed class Resources
    {
        internal static readonly Dictionary<(string, Type), Object> loaded = new();
        static readonly Dictionary<string, Font> builtin = new();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!builtin.TryGetValue(path, out var font)) builtin[path] = font = new Font(Path.GetFileNameWithoutExtension(path));
            return font as T;
        }
        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out var cached)) return cached as T;
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f).FirstOrDefault() : null;
            if (file == null) return null;
            Object asset = null;
            string extension = Path.GetExtension(file).ToLowerInvariant();
            bool image = extension is ".png" or ".jpg" or ".jpeg";
            if (typeof(T) == typeof(TextAsset) && !image) asset = new TextAsset(File.ReadAllText(file));
            else if (typeof(T) == typeof(Font) && extension is ".ttf" or ".otf") asset = new Font(Path.GetFileNameWithoutExtension(file));
            else if (image && (typeof(T) == typeof(Texture2D) || typeof(T) == typeof(Texture) || typeof(T) == typeof(Sprite)))
            {
                // Only the size is read, from a PNG header, and the pixels stay zero, unlike
                // Unity, which loads the image; a JPEG or any other image gets a 1x1 texture.
                var (w, h) = ImageSize(file); var texture = new Texture2D(w, h) { name = Path.GetFileNameWithoutExtension(file) };
                asset = typeof(T) == typeof(Sprite) ? Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(.5f, .5f)) : texture;
            }
            else if (typeof(T) == typeof(Material) && extension == ".mat")
            {
                // A material file names its shader on its first line; a blank placeholder uses the standard shader.
                var shader = File.ReadLines(file).FirstOrDefault()?.Trim(); asset = new Material(Shader.Find(string.IsNullOrEmpty(shader) ? "Standard" : shader));
            }
            else if (typeof(T) == typeof(RuntimeAnimatorController) && extension == ".controller")
            {
                // A controller file declares a parameter a line: its name and type (Float, Int, Bool, Trigger); states are not kept.
                var controller = new RuntimeAnimatorController(); asset = controller;
                foreach (var line in File.ReadLines(file).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(l => l.Length == 2))
                    controller.parameters.Add(new AnimatorControllerParameter { name = line[0], type = Enum.Parse<AnimatorControllerParameterType>(line[1]) });
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) && extension is ".json" or ".asset")
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true); JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            }
            if (asset == null) return null;
            asset.name = Path.GetFileNameWithoutExtension(file);
            Engine.Assets.Add(asset);
            return (T)(loaded[(path, typeof(T))] = asset);
        }
        static (int, int) ImageSize(string file)
        {
            var b = File.ReadAllBytes(file);
            if (b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            return (1, 1);
        }
    }
}
