// Stand-in for the Unity engine's core services (UnityEngine): time, input, screen, application, log, JSON, resources, yields and WWW.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Time
    {
        static double now;

        public static float time => (float)now;
        public static double timeAsDouble => now;
        /// <summary>
        /// Both return PlayerLoop.Step, so they never differ; in Unity deltaTime is scaled by
        /// Time.timeScale and unscaledDeltaTime is not.
        /// </summary>
        public static float deltaTime => PlayerLoop.Step;
        public static float unscaledDeltaTime => PlayerLoop.Step;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            now += PlayerLoop.Step;
        }

        internal static void Reset()
        {
            now = 0;
            frameCount = 0;
        }
    }

    public enum KeyCode { None, Escape, Space }

    /// <summary>Keys and the mouse are set by the host or a test for the coming frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
        static bool mouseHeld;

        public static bool multiTouchEnabled { get; set; }
        public static Vector3 mousePosition { get; private set; }

        public static bool GetKeyUp(KeyCode key) => keysUp.Contains(key);
        /// <summary>
        /// Only button 0 can be held here; Unity also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;

        /// <summary>The key goes up during the coming frame.</summary>
        public static void ReleaseKey(KeyCode key) => keysUp.Add(key);

        public static void SetMouse(Vector3 position, bool held)
        {
            mousePosition = position;
            mouseHeld = held;
        }

        internal static void EndFrame() => keysUp.Clear();

        internal static void Reset()
        {
            keysUp.Clear();
            mouseHeld = false;
            mousePosition = Vector3.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed portrait size; Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1080;
        public static int height => 1920;
    }

    public enum SystemLanguage { English, French, German, Korean, Japanese, ChineseSimplified, Unknown }

    public static class Application
    {
        public static readonly List<string> openedURLs = new List<string>();

        public static bool isPlaying => true;
        public static string identifier => "com.norvovex.lineandwater";
        public static string productName => "Water";
        public static string version => "1.0";

        /// <summary>From the LANG setting, e.g. fr_FR.UTF-8 gives French.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                string lang = (Environment.GetEnvironmentVariable("LANG") ?? "en").ToLowerInvariant();
                if (lang.StartsWith("en") || lang == "c" || lang.StartsWith("c.") || lang == "posix") return SystemLanguage.English;
                if (lang.StartsWith("fr")) return SystemLanguage.French;
                if (lang.StartsWith("de")) return SystemLanguage.German;
                if (lang.StartsWith("ko")) return SystemLanguage.Korean;
                if (lang.StartsWith("ja")) return SystemLanguage.Japanese;
                if (lang.StartsWith("zh")) return SystemLanguage.ChineseSimplified;
                return SystemLanguage.Unknown;
            }
        }

        /// <summary>The WATER_DATA setting, else a folder in the user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WATER_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "water");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Only records and logs the address; Unity opens it in the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url)
        {
            openedURLs.Add(url);
            Debug.Log("[URL] " + url);
        }

        /// <summary>
        /// Sets PlayerLoop.QuitRequested instead of ending the process, which Unity's Quit does in
        /// a built player.
        /// </summary>
        public static void Quit()
        {
            PlayerLoop.SendToAll("OnApplicationQuit");
            Debug.Log("[Application] Quit");
            PlayerLoop.QuitRequested = true;
        }

        static Application()
        {
            PlayerLoop.onReset += () => openedURLs.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        /// <summary>
        /// Also stores the text in PlayerLoop.errors, which Unity's LogError does not.
        /// </summary>
        public static void LogError(object message)
        {
            PlayerLoop.errors.Add(message?.ToString());
            Console.WriteLine("ERROR: " + message);
        }
    }

    /// <summary>Public fields of [Serializable] types, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// No attribute is checked: every public field is written, and private fields marked
        /// [SerializeField] never are, though Unity includes them.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        foreach (var property in info.Properties.Where(p => !(p.AttributeProvider is System.Reflection.FieldInfo)).ToArray())
                            info.Properties.Remove(property);
                    }
                }
            }
        };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    }

    public class TextAsset : Object
    {
        public string text;
    }

    /// <summary>Text assets come from src/Resources (copied beside the program), prefabs from the table, art is blank.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            path = path.Replace('\\', '/').Replace("//", "/");
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (type == typeof(TextAsset))
            {
                string file = FindFile(path);
                return file == null ? null : new TextAsset { name = name, text = File.ReadAllText(file) };
            }
            // Art always loads as a new empty object, even for a path with no file; Unity returns
            // null for a missing asset.
            if (type == typeof(Sprite) || type == typeof(Texture2D) || type == typeof(AudioClip) || type == typeof(Material))
            {
                var blank = (Object)Activator.CreateInstance(type);
                blank.name = name;
                return blank;
            }
            var prefab = PlayerLoop.LoadPrefab(path);
            if (prefab == null) return null;
            return type == typeof(GameObject) || type == typeof(Object) ? prefab : prefab.GetComponent(type);
        }

        /// <summary>
        /// Does nothing here; Unity frees assets that nothing references.
        /// </summary>
        public static void UnloadUnusedAssets() { }

        static string FindFile(string path)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? string.Empty);
            if (!Directory.Exists(folder)) return null;
            string name = Path.GetFileName(path);
            return Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name || Path.GetFileName(f) == name);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>
    /// A real HTTP GET. The WATER_URL_MAP setting ("host=http://127.0.0.1:port,...") sends a host to another base address.
    /// As in Unity, it is not done in the frame that made it; a later frame that asks an unfinished request waits up
    /// to one frame of real time for it.
    /// </summary>
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        readonly Task<(string text, string error)> request;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly int frame = Time.frameCount;

        public WWW(string url)
        {
            Debug.Log("[WWW] GET " + url);
            request = Get(Map(url), cancel.Token);
        }

        public bool isDone
        {
            get
            {
                if (Time.frameCount == frame) return false;
                if (!request.IsCompleted) request.Wait(TimeSpan.FromSeconds(PlayerLoop.Step));
                return request.IsCompleted;
            }
        }

        public string text => isDone ? request.Result.text : null;
        public string error => isDone ? request.Result.error : null;

        /// <summary>Aborts the request if it is still running.</summary>
        public void Dispose() => cancel.Cancel();

        static string Map(string url)
        {
            var uri = new Uri(url);
            foreach (var pair in (Environment.GetEnvironmentVariable("WATER_URL_MAP") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair.Substring(0, eq).Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    return pair.Substring(eq + 1).Trim().TrimEnd('/') + uri.PathAndQuery;
            }
            return url;
        }

        static async Task<(string, string)> Get(string url, CancellationToken token)
        {
            try
            {
                using var response = await client.GetAsync(url, token).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                return response.IsSuccessStatusCode ? (body, null) : (body, (int)response.StatusCode + " " + response.ReasonPhrase);
            }
            catch (Exception e)
            {
                return (string.Empty, e.Message);
            }
        }
    }
}
