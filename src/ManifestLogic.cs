using System;

namespace OBTAVEL.AssetBundles
{
    /// <summary>
    /// Flags can be combined; Disabled turns the manifest logic off whatever other bits are set.
    /// </summary>
    [Serializable, Flags]
    public enum ManifestLogic : int
    {
        /// <summary>
        /// No load Main Addressable Assets Manifest
        /// </summary>
        Disabled = 1 << 0,
        /// <summary>
        /// Load Main Addressable Assets Manifest and contained languages will available
        /// </summary>
        CheckLanguages = 1 << 1,
        /// <summary>
        /// Load Main Addressable Assets Manifest and check hashs
        /// </summary>
        CheckHashVersion = 1 << 2,
        /// <summary>
        /// Load Main Addressable Assets Manifest and contained languages will available and Check hashs for all Addressable Assets inside
        /// </summary>
        CheckAll = CheckLanguages | CheckHashVersion
    }
}
