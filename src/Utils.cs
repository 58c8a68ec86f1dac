/*
 * Keeps timestamps in prefs as UTC ticks and checks them against a number of hours. Tests enum
 * flags. Defers an action by one frame through a coroutine on the zero scene's persistent object.
 */
using System;
using System.Collections;

using UnityEngine;

namespace UnityExtensions
{
    public static class Utils
    {
        /// <summary>
        /// Whether hours have passed since the time kept in pref; not_set_result where none is kept.
        /// </summary>
        public static bool HasTimePassed(string pref, int hours, bool not_set_result)
        {
            string ticks = PlayerPrefs.GetString(pref, string.Empty);
            if (ticks.Length == 0) { return not_set_result; }
            // For example, ticks stored 25 hours ago with hours 24 give true. With hours zero or
            // below the result is true unless the clock has gone back.
            return DateTime.UtcNow - new DateTime(long.Parse(ticks), DateTimeKind.Utc) >= TimeSpan.FromHours(hours);
        }

        public static void SetCurrentTimeToPref(string pref)
        {
            PlayerPrefs.SetString(pref, DateTime.UtcNow.Ticks.ToString());
        }

        public static bool HasState(this Enum state, Enum flag)
        {
            // Enum.HasFlag is true where all of flag's bits are set in state, so a zero flag
            // always gives true. Both values must be of the same enum type.
            return state.HasFlag(flag);
        }
    }

    public static class NextFrameCall
    {
        public static void Add(Action action)
        {
            ApplicationEventAgent.instance.StartCoroutine(CallNextFrame(action));
        }

        static IEnumerator CallNextFrame(Action action)
        {
            // The coroutine runs at once up to this yield, so action runs on a later frame, never
            // inside Add.
            yield return null;
            action();
        }
    }
}
