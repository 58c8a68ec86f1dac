using UnityEngine;

namespace OBTAVEL.Integration
{
    public enum AnalyticsEvents { Loading }

    /// <summary>
    /// The analytics service is not part of this module: events go to the log.
    /// </summary>
    public static class AnalyticsManager
    {
        public static void Log(AnalyticsEvents analytics_event, string action, string label)
        {
            Debug.Log("Analytics " + analytics_event + ": " + action + " (" + label + ")");
        }
    }
}
