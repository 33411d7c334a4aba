/*
 * Chooses where local data lives and stores preferences in one of two places. Normally preferences
 * go straight to PlayerPrefs. In isolated test mode they live in a dictionary loaded from and
 * saved to a JSON file named by an environment variable. The dictionary is tied to the pair of
 * BaseUrl and file path and is reloaded from disk when either changes. Keys that look like
 * credentials are never read or written, and Save also runs when the application quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArMmo;
using UnityEngine;

namespace Quarador.Local
{
    public static class LocalPaths
    {
        public static string Root
        {
            get
            {
                var custom = Environment.GetEnvironmentVariable("QUARADOR_LOCAL_ROOT");
                // The override counts only in isolated test mode and only when it is non-blank.
                // Otherwise the platform's persistent data path is used.
                return QuaradorAccount.IsolatedTestMode && !string.IsNullOrWhiteSpace(custom) ? Path.GetFullPath(custom) : Application.persistentDataPath;
            }
        }
        public static string Preferences
        {
            get
            {
                // Null tells callers there is no test file, so isolated preferences stay in memory
                // only.
                if (!QuaradorAccount.IsolatedTestMode) return null;
                var custom = Environment.GetEnvironmentVariable("QUARADOR_TEST_PREFERENCES_PATH");
                return string.IsNullOrWhiteSpace(custom) ? null : Path.GetFullPath(custom);
            }
        }
    }

    public static class LocalPreferences
    {
        static Dictionary<string, string> values;
        static string scope;
        static bool Isolated => QuaradorAccount.IsolatedTestMode;
        /// <summary>
        /// Matching is a case-insensitive substring test, so "authToken" or "PASSWORD_hint" count
        /// as sensitive. A null key also counts, so reads return the fallback and writes throw.
        /// </summary>
        static bool Sensitive(string key) => key == null || key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0;
        static Dictionary<string, string> Values
        {
            get
            {
                // A change of BaseUrl or path replaces the dictionary with one loaded fresh from
                // disk, and any unsaved entries of the previous scope are dropped.
                var currentScope = QuaradorAccount.BaseUrl + "|" + LocalPaths.Preferences;
                if (values != null && scope == currentScope) return values;
                scope = currentScope; values = new Dictionary<string, string>();
                try
                {
                    var path = LocalPaths.Preferences;
                    if (path != null && File.Exists(path))
                    {
                        // Unreadable or malformed JSON lands in the catch. By then scope is
                        // already set, so the empty dictionary stays in use until the scope
                        // changes.
                        var document = JsonUtility.FromJson<Document>(File.ReadAllText(path));
                        if (document?.entries != null)
                            foreach (var entry in document.entries)
                                if (entry != null && !Sensitive(entry.key)) values[entry.key] = entry.value ?? "";
                    }
                }
                catch (Exception) { Debug.LogWarning("Test preferences could not be loaded; defaults will be used."); }
                return values;
            }
        }
        public static bool HasKey(string key) => !Sensitive(key) && (Isolated ? Values.ContainsKey(key) : PlayerPrefs.HasKey(key));
        /// <summary>
        /// The sensitivity check comes before any backend lookup, so such keys always yield the
        /// fallback.
        /// </summary>
        public static string GetString(string key, string fallback = "") => Sensitive(key) ? fallback : !Isolated ? PlayerPrefs.GetString(key, fallback) : Values.TryGetValue(key, out var stored) ? stored : fallback;
        /// <summary>
        /// In isolated mode the stored string is parsed with the invariant culture. A missing or
        /// unparsable value, such as "1.5", gives the fallback.
        /// </summary>
        public static int GetInt(string key, int fallback = 0) => Isolated ? (int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback) : PlayerPrefs.GetInt(key, fallback);
        public static float GetFloat(string key, float fallback = 0f) => Isolated ? (float.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback) : PlayerPrefs.GetFloat(key, fallback);
        public static void SetString(string key, string value)
        {
            // This throws outside the try, so the caller sees the refusal instead of a logged
            // warning.
            if (Sensitive(key)) throw new ArgumentException("Credentials must not be stored in preferences.");
            // In isolated mode the write only reaches memory; Save writes it to the file.
            try { if (Isolated) Values[key] = value ?? ""; else PlayerPrefs.SetString(key, value ?? ""); } catch (Exception) { Debug.LogWarning("Preferences could not be saved."); }
        }
        public static void SetInt(string key, int value)
        {
            if (Isolated) { SetString(key, value.ToString(CultureInfo.InvariantCulture)); return; }
            try { PlayerPrefs.SetInt(key, value); } catch (Exception) { Debug.LogWarning("Preferences could not be saved."); }
        }
        public static void SetFloat(string key, float value)
        {
            // The "R" round-trip format lets GetFloat parse back exactly the same float.
            if (Isolated) { SetString(key, value.ToString("R", CultureInfo.InvariantCulture)); return; }
            try { PlayerPrefs.SetFloat(key, value); } catch (Exception) { Debug.LogWarning("Preferences could not be saved."); }
        }
        public static void DeleteKey(string key) { try { if (Isolated) Values.Remove(key); else PlayerPrefs.DeleteKey(key); } catch (Exception) { Debug.LogWarning("Preference could not be cleared."); } }
        public static void Save()
        {
            try
            {
                if (!Isolated) { PlayerPrefs.Save(); return; }
                var path = LocalPaths.Preferences;
                if (path == null) return;
                var document = new Document();
                foreach (var pair in Values)
                    if (!Sensitive(pair.Key)) document.entries.Add(new Entry { key = pair.Key, value = pair.Value });
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temporary file and then replacing or moving it leaves the previous
                // file whole if the write fails partway.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(document, true));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            catch (Exception error) { Debug.LogWarning($"Preferences could not be saved; this session can continue ({error.GetType().Name}).");}
        }
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RegisterSave() { Application.quitting -= Save; Application.quitting += Save; }
        /// <summary>
        /// JsonUtility cannot serialize a dictionary, so entries go through these list-based
        /// shapes.
        /// </summary>
        [Serializable] sealed class Entry { public string key, value; }
        [Serializable] sealed class Document { public System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>(); }
    }
}
