using UnityEngine;

namespace OBTAVEL.SceneManagement
{
    public abstract class SceneLoaderBase : MonoBehaviour
    {
        /// <summary>
        /// Set by the scene loader while it loads a level.
        /// </summary>
        protected static bool loading_level;

        public static bool IsLoadingLevel()
        {
            return loading_level;
        }
    }
}
