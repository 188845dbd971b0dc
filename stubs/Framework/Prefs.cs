// Stand-in for the studio framework's stores (Five): SecurePrefs (typed key-value store saved in the persistent-data
// folder, no encryption), RemoteVars (defaults, and fetched values from the WATER_REMOTE_VARS file), Localization
// (string tables in src/Resources/Localization) and CloudPrefs (bytes kept in the WATER_CLOUD folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Five
{
    public static class SecurePrefs
    {
        static Dictionary<string, string> values = new Dictionary<string, string>();
        static string file;

        public static bool IsInitialized { get; private set; }

        /// <summary>Loads the prefs saved in the folder.</summary>
        public static void Initialize(string folder)
        {
            file = Path.Combine(folder, "prefs.json");
            values = File.Exists(file) ? Read(File.ReadAllBytes(file)) : new Dictionary<string, string>();
            IsInitialized = true;
        }

        public static void Save()
        {
            if (file != null) File.WriteAllBytes(file, Serialize());
        }

        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);

        public static string GetString(string key) => values.TryGetValue(key, out var v) ? v : string.Empty;
        public static void SetString(string key, string value) => values[key] = value ?? string.Empty;

        public static bool GetBool(string key) => GetString(key) == "1";
        public static void SetBool(string key, bool value) => values[key] = value ? "1" : "0";

        public static long GetLong(string key)
        {
            string text = GetString(key);
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) return whole;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (long)v : 0L;
        }

        public static void SetLong(string key, long value) => values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static long AddLong(string key, long value)
        {
            SetLong(key, GetLong(key) + value);
            return GetLong(key);
        }

        public static int GetInt(string key) => (int)GetLong(key);
        public static void SetInt(string key, int value) => SetLong(key, value);
        public static int AddInt(string key, int value) => (int)AddLong(key, value);

        public static float GetFloat(string key) => float.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
        public static void SetFloat(string key, float value) => values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static float AddFloat(string key, float value)
        {
            SetFloat(key, GetFloat(key) + value);
            return GetFloat(key);
        }

        public static byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(values);

        public static void Deserialize(byte[] bytes) => values = Read(bytes);

        static Dictionary<string, string> Read(byte[] bytes) => JsonSerializer.Deserialize<Dictionary<string, string>>(bytes) ?? new Dictionary<string, string>();

        static SecurePrefs()
        {
            PlayerLoop.onReset += () =>
            {
                values = new Dictionary<string, string>();
                file = null;
                IsInitialized = false;
            };
        }
    }

    public static class RemoteVars
    {
        static readonly Dictionary<string, object> defaults = new Dictionary<string, object>();
        static readonly Dictionary<string, JsonElement> fetched = new Dictionary<string, JsonElement>();

        public static void Add<T>(string collection, string key, T value) => defaults[collection + "/" + key] = value;

        public static T Get<T>(string collection, string key)
        {
            string name = collection + "/" + key;
            if (fetched.TryGetValue(name, out var element))
            {
                try
                {
                    object raw = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
                    return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    Debug.LogError("Remote var " + name + " is not a " + typeof(T).Name);
                }
            }
            return defaults.TryGetValue(name, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : default;
        }

        /// <summary>The remote-config service stand-in: {"collection": {"key": value}} from the WATER_REMOTE_VARS file.</summary>
        public static void Fetch()
        {
            fetched.Clear();
            string path = Environment.GetEnvironmentVariable("WATER_REMOTE_VARS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var collection in document.RootElement.EnumerateObject())
                foreach (var entry in collection.Value.EnumerateObject())
                    fetched[collection.Name + "/" + entry.Name] = entry.Value.Clone();
        }

        static RemoteVars()
        {
            PlayerLoop.onReset += () =>
            {
                defaults.Clear();
                fetched.Clear();
            };
        }
    }

    public class Localization
    {
        static Dictionary<string, string> texts;
        static string current = "EN";

        public static string GetText(string key)
        {
            if (texts == null) Load(current);
            return texts.TryGetValue(key, out var text) ? text : key;
        }

        public static string GetText(string key, Dictionary<string, string> values)
        {
            var text = new StringBuilder(GetText(key));
            foreach (var pair in values) text.Replace("{" + pair.Key + "}", pair.Value);
            return text.ToString();
        }

        /// <summary>A language with no table reads the English one.</summary>
        public static void ChangeLanguage(string code)
        {
            current = code;
            Load(code);
            Debug.Log("[Localization] language " + code);
        }

        public static string GetCurrentLanguageName() => current;

        static void Load(string code)
        {
            var table = Resources.Load<TextAsset>("Localization/" + code) ?? Resources.Load<TextAsset>("Localization/EN");
            texts = table == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(table.text);
        }

        static Localization()
        {
            PlayerLoop.onReset += () =>
            {
                texts = null;
                current = "EN";
            };
        }
    }

    public static class CloudPrefs
    {
        static readonly Dictionary<string, byte[]> pending = new Dictionary<string, byte[]>();

        static string Folder => Environment.GetEnvironmentVariable("WATER_CLOUD");

        public static byte[] GetBytes(string key)
        {
            string file = string.IsNullOrEmpty(Folder) ? null : Path.Combine(Folder, key + ".bin");
            return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        public static void SetBytes(string key, byte[] value) => pending[key] = value;

        /// <summary>Writes the pending bytes to the cloud folder; false when there is none or it can't be written.</summary>
        public static bool Synchronize()
        {
            if (string.IsNullOrEmpty(Folder)) return false;
            try
            {
                Directory.CreateDirectory(Folder);
                foreach (var pair in pending) File.WriteAllBytes(Path.Combine(Folder, pair.Key + ".bin"), pair.Value);
                pending.Clear();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        static CloudPrefs()
        {
            PlayerLoop.onReset += () => pending.Clear();
        }
    }
}
