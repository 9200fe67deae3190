// Stand-in for the Unity engine (not Unity's code): logging, application, PlayerPrefs, screen,
// input and the value types that the scripts use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>
    /// Writes to stdout and to Player.log in persistentDataPath; the last run's log is moved to
    /// Player-prev.log when the engine starts.
    /// </summary>
    public static class Debug
    {
        static readonly object s_Lock = new object();
        static StreamWriter s_Log;

        public static void Log(object message) => Write(message?.ToString() ?? "Null", null, LogType.Log);
        /// <summary>
        /// LogError passes no stack trace, so logMessageReceived gets an empty one. Unity, by
        /// default, passes the caller's stack trace for errors.
        /// </summary>
        public static void LogError(object message) => Write(message?.ToString() ?? "Null", null, LogType.Error);
        public static void LogException(Exception exception) =>
            Write($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace, LogType.Exception);

        internal static void OpenLog()
        {
            lock (s_Lock)
            {
                s_Log?.Dispose();
                string path = Path.Combine(Application.persistentDataPath, "Player.log");
                if (File.Exists(path))
                {
                    File.Move(path, Path.Combine(Application.persistentDataPath, "Player-prev.log"), true);
                }
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                s_Log = new StreamWriter(stream) { AutoFlush = true };
            }
        }

        internal static void CloseLog()
        {
            lock (s_Lock)
            {
                s_Log?.Dispose();
                s_Log = null;
            }
        }

        static void Write(string condition, string stackTrace, LogType type)
        {
            lock (s_Lock)
            {
                Console.WriteLine(condition);
                s_Log?.WriteLine(condition);
                if (stackTrace != null)
                {
                    Console.WriteLine(stackTrace);
                    s_Log?.WriteLine(stackTrace);
                }
            }
            Application.OnLog(condition, stackTrace ?? string.Empty, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string version { get; internal set; } = string.Empty;
        public static string persistentDataPath { get; internal set; } = string.Empty;
        public static bool isPlaying { get; internal set; }

        /// <summary>
        /// There is no browser to open: the URL is logged.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void OnLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    /// <summary>
    /// Kept in the file "prefs" in persistentDataPath, so a value survives a restart.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, int> s_Ints;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        static Dictionary<string, int> Ints
        {
            get
            {
                if (s_Ints == null)
                {
                    s_Ints = File.Exists(FilePath)
                        ? File.ReadAllLines(FilePath).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => int.Parse(p[1]))
                        : new Dictionary<string, int>();
                }
                return s_Ints;
            }
        }

        internal static void Reset() => s_Ints = null;

        public static int GetInt(string key, int defaultValue = 0) => Ints.TryGetValue(key, out int value) ? value : defaultValue;

        /// <summary>
        /// Each SetInt rewrites the file at once. Unity keeps changes in memory until
        /// PlayerPrefs.Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            Ints[key] = value;
            File.WriteAllLines(FilePath, Ints.Select(p => p.Key + "\t" + p.Value));
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1024;
        public static int height { get; private set; } = 768;

        /// <summary>
        /// The fullscreen argument is ignored, and the size changes during this call. Unity applies
        /// the fullscreen mode and switches resolution only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum KeyCode { None = 0, Tab = 9 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.IsKeyDown(key);
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);

        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>
        /// This compares all four components exactly. Unity's == treats colours that differ by a
        /// tiny amount as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Random
    {
        static readonly System.Random s_Random = new System.Random();

        /// <summary>
        /// The int overload leaves out maxExclusive; the float overload may return either end.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (s_Random)
            {
                // System.Random.Next throws when minInclusive is greater than maxExclusive.
                // Unity's Random.Range does not throw in that case.
                return s_Random.Next(minInclusive, maxExclusive);
            }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            lock (s_Random)
            {
                return minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute
    {
    }
}
