// Stand-in for UnityEngine's plain types and services (Debug, Application, PlayerPrefs, Input,
// Time, Mathf, WWWForm, Vector2, Color, Rect, Texture2D, Sprite). Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using UnityStandIn;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public override string ToString() => $"({x}, {y})";
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        internal static Color white => new Color(1, 1, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        internal Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture is null)
                throw new ArgumentNullException(nameof(texture));
            // Ignores rect, pivot and pixelsPerUnit, which Unity uses to pick the sprite's texture
            // area, origin and scale.
            return new Sprite { texture = texture, name = texture.name };
        }
    }

    /// <summary>Writes to standard output, one line a message.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        /// <summary>
        /// Ignores the context; Unity also uses it to highlight that object from the Editor
        /// console.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogError(object message) => Console.Out.WriteLine("Error: " + message);
        /// <summary>
        /// Prints only the type name and message, with no stack trace; Unity logs the whole
        /// exception with its stack.
        /// </summary>
        public static void LogException(Exception exception) => Console.Out.WriteLine($"Exception: {exception.GetType().Name}: {exception.Message}");
    }

    public static class Application
    {
        /// <summary>The StreamingAssets folder beside the program.</summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>$PERSISTENT_DATA_PATH, else ~/.config/unity3d/ProvisioningTool; made if missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "ProvisioningTool");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Fixed at false; Unity gives true when running inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        /// <summary>
        /// Unity gives the version from the Player Settings; here it is the entry assembly's first
        /// three version parts, else 1.0.0.
        /// </summary>
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>Kept in PlayerPrefs.json under the persistent data path.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> prefs;
        static string loadedFrom;

        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Prefs
        {
            get
            {
                if (prefs == null || loadedFrom != File)
                {
                    loadedFrom = File;
                    prefs = System.IO.File.Exists(loadedFrom)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(loadedFrom))
                        : new Dictionary<string, string>();
                }
                return prefs;
            }
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Prefs.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Prefs[key] = value;

        public static void Save()
        {
            if (prefs != null)
                System.IO.File.WriteAllText(loadedFrom, JsonConvert.SerializeObject(prefs, Formatting.Indented));
        }
    }

    public enum KeyCode { Tab = 9, Return = 13, KeypadEnter = 271 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.keysDown.Contains(key);
        /// <summary>
        /// Fixed at false; Unity reports whether the button is actually held.
        /// </summary>
        public static bool GetMouseButton(int button) => false;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

        internal byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
    }
}
