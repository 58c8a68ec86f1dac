/*
 * Builds bundle locations as prefix, then lower-case language name, then postfix. Maps the running
 * platform to Unity's build folder name, which names the main manifest bundle. Drops cached bundle
 * versions by the last part of a URL.
 */
using System;

using UnityEngine;

using Languages;

namespace OBTAVEL.AssetBundles
{
    [Serializable]
    public class PathInfo
    {
        public string prefix;
        public string postfix;

        public PathInfo(string prefix, string postfix)
        {
            this.prefix = prefix;
            this.postfix = postfix;
        }

        public string Path(Language language)
        {
            return prefix + (language == Language.Default ? string.Empty : language.ToString().ToLowerInvariant()) + postfix;
        }

        /// <summary>
        /// Unity's build folder for the running platform; the main manifest bundle is named after it.
        /// </summary>
        public static string GetPlatformFolderName()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android: return "Android";
                case RuntimePlatform.IPhonePlayer: return "iOS";
                // A platform's editor and player share one folder name.
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor: return "StandaloneWindows";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor: return "StandaloneOSX";
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor: return "StandaloneLinux64";
            }
            // Any other platform falls back to the enum value's own name.
            return Application.platform.ToString();
        }

        public static void ClearOtherCachedVersions(string url, Hash128 hash)
        {
            Caching.ClearOtherCachedVersions(url.Substring(url.LastIndexOf('/') + 1), hash);
        }
    }
}
