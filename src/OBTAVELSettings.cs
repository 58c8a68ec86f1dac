using System;

using Languages;

namespace OBTAVEL.Integration
{
    [Serializable]
    public class OBTAVELSettings
    {
        public static OBTAVELSettings settings = new OBTAVELSettings();

        public bool asset_bundle_storage_enabled = true;
        public uint global_assets_version = 1;
        public Language[] available_languages = { Language.English };
        /// <summary>
        /// Languages that ship with the application and need no download.
        /// </summary>
        public Language[] localized_local_storage = { Language.English };
    }
}
