// Stand-in for Unity's runtime services (not Unity's code): input set by the host, time, screen,
// application, console log, player prefs, JSON, XR settings and the scene manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation, Landscape = LandscapeLeft }

    public struct Touch
    {
        public int fingerId;
        public Vector2 position;
        public Vector2 deltaPosition;
        public TouchPhase phase;
        public int tapCount;
    }

    public static class Input
    {
        static Touch[] touches = new Touch[0];

        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];

        /// <summary>For the host: the touches of the frames to come.</summary>
        public static void SetTouches(params Touch[] current) => touches = current;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static ScreenOrientation orientation { get; set; }

        /// <summary>For the host: the device's screen size in pixels.</summary>
        public static void SetSize(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; }

        /// <summary>The last URL handed to the device's browser.</summary>
        public static string openedURL { get; private set; }

        /// <summary>
        /// Nothing is opened here: the URL is only recorded and written to the console. Unity hands
        /// it to the system browser.
        /// </summary>
        public static void OpenURL(string url)
        {
            openedURL = url;
            Debug.Log("OpenURL: " + url);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static void SetString(string key, string value) => values[key] = value;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out string v) ? v : defaultValue;
        /// <summary>
        /// Save does nothing here, and the values last only for the process. Unity's Save writes
        /// them to the device's storage, where they persist between runs.
        /// </summary>
        public static void Save() { }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>Fills the public fields that match; the others keep their defaults.</summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled { get; set; } = true;
        public static string loadedDeviceName { get; private set; } = "";

        /// <summary>
        /// The name is set at once here. Unity loads the device at the start of the next frame, and
        /// loadedDeviceName changes only then.
        /// </summary>
        public static void LoadDeviceByName(string deviceName) => loadedDeviceName = deviceName;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    /// <summary>Loads take effect at the end of the frame: roots not kept are destroyed, then the
    /// scene's builder, registered by the host in build order, runs.</summary>
    public static class SceneManager
    {
        static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        static Scene active = new Scene { name = "", buildIndex = -1 };
        static int? pending;

        public static void Register(string name, Action build) => scenes.Add((name, build));

        public static Scene GetActiveScene() => active;
        public static void LoadScene(int sceneBuildIndex) => pending = sceneBuildIndex;
        public static void LoadScene(string sceneName) => pending = scenes.FindIndex(s => s.name == sceneName);

        internal static void Apply()
        {
            if (pending is not int index) return;
            pending = null;
            if (index < 0 || index >= scenes.Count)
            {
                Debug.LogError("Scene couldn't be loaded: it is not in the build settings");
                return;
            }
            foreach (GameObject root in Engine.roots.Where(r => !r.kept).ToList()) Engine.DestroyNow(root);
            active = new Scene { name = scenes[index].name, buildIndex = index };
            scenes[index].build();
        }

        internal static void Reset()
        {
            scenes.Clear();
            active = new Scene { name = "", buildIndex = -1 };
            pending = null;
        }
    }
}
