// Stand-in for Unity, its host part: what the engine does around the scripts. The example and the
// tests play the engine through these calls.
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static double time { get { return clock.Elapsed.TotalSeconds; } }

        /// <summary>Runs one frame: one step of each running coroutine.</summary>
        public static void Frame()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.Step()) { coroutines.Remove(coroutine); }
            }
        }

        /// <summary>Sends the OnApplicationPause message to the live MonoBehaviours, as the engine does.</summary>
        public static void Pause(bool pause)
        {
            behaviours.RemoveAll(behaviour => !behaviour);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                MethodInfo message = behaviour.GetType().GetMethod("OnApplicationPause", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (message != null) { message.Invoke(behaviour, new object[] { pause }); }
            }
        }
    }
}
