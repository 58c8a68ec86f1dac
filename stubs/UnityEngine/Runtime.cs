// Stand-in for Unity's UnityEngine assembly (the engine can't run here): the runtime's settings,
// log and prefs. The host part may set Application's values; by default this is a player on this
// machine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        /// <summary>
        /// Unlike Unity, where these are read-only and report the real device, here they can be set
        /// and start as a Linux player on a local network.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool isEditor { get; set; }
        public static bool isPlaying { get; set; } = true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }

    public static class Debug
    {
        public static bool isDebugBuild { get; set; } = true;

        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }

        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    // Kept in memory for the run.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }

        public static void SetInt(string key, int value) { prefs[key] = value; }

        public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }

        public static void SetString(string key, string value) { prefs[key] = value; }

        public static void DeleteAll() { prefs.Clear(); }

        static T Get<T>(string key, T defaultValue)
        {
            return prefs.TryGetValue(key, out object value) && value is T found ? found : defaultValue;
        }
    }

    public readonly record struct Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3);
}
