using System;
using System.Collections.Generic;

namespace OBTAVEL.AssetBundles
{
    public static class BundlesManager
    {
        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Hours before a first load fetches the main manifest again; zero or below: every first load.
            /// </summary>
            public int update_manifest_delay = 24;
            public ManifestLogic manifest_state = ManifestLogic.CheckAll;
            public bool debug_mode;
            /// <summary>
            /// Bundle 0 is the language bundle; its prefix also locates the main manifest.
            /// </summary>
            public List<Bundle> bundles = new List<Bundle> { new Bundle() };
        }

        [Serializable]
        public class Bundle
        {
            public PathInfo path = new PathInfo(string.Empty, "_texts");
        }

        public static Settings settings = new Settings();

        public static Bundle GetBundle(int index)
        {
            return settings.bundles[index];
        }
    }
}
