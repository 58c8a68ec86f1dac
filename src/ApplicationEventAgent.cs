using System;

using UnityEngine;

namespace UnityExtensions
{
    /// <summary>
    /// The persistent object of the zero scene: it runs the loads and next-frame calls and passes
    /// the engine's pause message on.
    /// </summary>
    public class ApplicationEventAgent : MonoBehaviour
    {
        public static event Action<bool> OnPause;

        static ApplicationEventAgent agent;

        public static ApplicationEventAgent instance
        {
            get
            {
                if (!agent)
                {
                    agent = new GameObject("ApplicationEventAgent").AddComponent<ApplicationEventAgent>();
                    DontDestroyOnLoad(agent.gameObject);
                }
                return agent;
            }
        }

        void OnApplicationPause(bool is_pause)
        {
            if (OnPause != null) { OnPause(is_pause); }
        }
    }
}
