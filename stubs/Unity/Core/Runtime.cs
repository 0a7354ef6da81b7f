// Stand-in for UnityEngine Time, Application, Debug, Screen, Cursor, QualitySettings, PlayerPrefs, Resources, JsonUtility
// and SceneManagement (Unity engine): loop clock, logging, settings data, prefs file, registered assets, scene loads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float dt, udt;
        internal static bool inFixed;
        internal static int frameCount;
        public static float time { get; private set; }
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        /// <summary>
        /// Fixed at 0.02 and read-only in this stub, while in Unity it is settable, with 0.02 as
        /// its default.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => udt;
        public static float smoothDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int captureFramerate { get; set; }

        internal static void Advance(float step)
        {
            // There is no timeScale, so the scaled and unscaled deltas always match; in Unity,
            // timeScale scales deltaTime.
            udt = dt = captureFramerate > 0 ? 1f / captureFramerate : Math.Max(step, 0f);
            time += dt; unscaledTime += udt; frameCount++;
            smoothDeltaTime = frameCount == 1 ? dt : smoothDeltaTime + (dt - smoothDeltaTime) * 0.2f;
        }
        internal static void Reset() { time = unscaledTime = smoothDeltaTime = dt = udt = 0; frameCount = 0; captureFramerate = 0; inFixed = false; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("LORLARIA_DATA");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "LorlaRia");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "LorlaRia_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static void Quit() => Engine.RequestQuit();
        /// <summary>
        /// Only logs the address, whereas Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);

        static readonly object gate = new object();
        internal static void Emit(string condition, string stack, LogType type)
        {
            lock (gate)
            {
                var w = type == LogType.Log ? Console.Out : Console.Error;
                w.WriteLine(type == LogType.Log ? condition : $"[{type}] {condition}");
                try { logMessageReceived?.Invoke(condition, stack, type); }
                catch (Exception e) { Console.Error.WriteLine("[logMessageReceived] " + e.Message); }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Emit(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Emit(message?.ToString() ?? "Null", new StackTrace(1, true).ToString(), LogType.Error);
        public static void LogException(Exception exception)
            => Application.Emit($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// Width and height change at once in this stub; Unity applies a resolution switch when the
        /// current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

    public static class JsonUtility
    {
        /// <summary>
        /// Built on System.Text.Json, so public properties are written too and private
        /// [SerializeField] fields are not, unlike Unity's JsonUtility.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        { IncludeFields = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    }

    // Kept in persistentDataPath/prefs.json, read on first use and written on Save() and at quit.
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }
        static Store store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Store S
        {
            get
            {
                if (store != null) return store;
                try { store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable prefs.json: " + e.Message); }
                return store ??= new Store();
            }
        }
        internal static void Drop() => store = null;
        static void Clear(string key) { S.ints.Remove(key); S.floats.Remove(key); S.strings.Remove(key); }

        public static int GetInt(string key, int defaultValue = 0) => S.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => S.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => S.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Clear(key); S.ints[key] = value; }
        public static void SetFloat(string key, float value) { Clear(key); S.floats[key] = value; }
        public static void SetString(string key, string value) { Clear(key); S.strings[key] = value ?? ""; }
        public static bool HasKey(string key) => S.ints.ContainsKey(key) || S.floats.ContainsKey(key) || S.strings.ContainsKey(key);
        public static void DeleteKey(string key) => Clear(key);
        public static void DeleteAll() => store = new Store();
        public static void Save()
        {
            if (store == null) return;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(store)); }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not save: " + e.Message); }
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>
        /// Register is not a Unity method: Load and LoadAll find only assets registered here,
        /// whereas Unity loads them from the project's Resources folders.
        /// </summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var a) ? As<T>(a) : null;
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string folder = path.TrimEnd('/');
            foreach (var kv in assets)
                if ((folder == "" || kv.Key.StartsWith(folder + "/")) && As<T>(kv.Value) is T t) list.Add(t);
            return list.ToArray();
        }
        // A prefab asks for one of its components the way Unity hands them out.
        static T As<T>(Object a) where T : Object
            => a as T ?? (a is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>()
                : a is Component c && typeof(T) == typeof(GameObject) ? c.gameObject as T : null);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name { get; internal set; } }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene { name = Engine.activeScene };
        // As in Unity the load completes at the start of the next frame.
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
        /// <summary>
        /// The mode is ignored, so an Additive load replaces the scene and sceneLoaded reports
        /// Single, whereas Unity adds the scene alongside the ones already open.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName);
        internal static void Loaded() => sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
    }
}
