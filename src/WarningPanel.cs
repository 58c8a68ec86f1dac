using UnityEngine;

namespace OBTAVEL.SceneManagement
{
    /// <summary>
    /// There is no UI renderer in this module: a shown panel writes its text to the log.
    /// </summary>
    public class WarningPanel : MonoBehaviour
    {
        public bool show_wait_indicator;
        public bool block_input;

        public static WarningPanel Show(string text, bool show_wait_indicator, bool block_input)
        {
            WarningPanel panel = new GameObject("WarningPanel").AddComponent<WarningPanel>();
            panel.show_wait_indicator = show_wait_indicator;
            panel.block_input = block_input;
            Debug.Log("WarningPanel: " + text);
            return panel;
        }

        public static WarningPanel ShowUpdateApplication()
        {
            return Show("A new version of the application is available. Please update it.", false, true);
        }

        public void HideMessage()
        {
            Destroy(gameObject);
        }
    }
}
