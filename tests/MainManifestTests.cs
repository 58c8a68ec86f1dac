/*
 * Tests how MainManifest loads the asset bundle manifest, shares it, caches it and derives the
 * language list from it. The callback-based GetManifest is wrapped by the GetManifest helper to
 * return its answer directly. The requests counter checks how many loads went out, and the
 * PlayerPrefs key checks the cache index. Language tests build manifests from bundle names written
 * to a temp file, then compare the available language list and the names left over.
 */
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using Xunit;

using Languages;
using OBTAVEL.AssetBundles;
using OBTAVEL.Integration;

namespace Tests
{
    public class MainManifestTests : EngineTest
    {
        /// <summary>
        /// PlayerPrefs key where the manifest cache index is stored; 0 is read when it has never
        /// been set.
        /// </summary>
        const string cache_index_pref = "MainManifestCacheVersion";

        /// <summary>
        /// Passes the manifest callback to Answer and returns what Answer yields, so tests can
        /// assert on the result directly.
        /// </summary>
        static AssetBundleManifest GetManifest(bool force_up_version = false)
        {
            return Answer<AssetBundleManifest>(done => MainManifest.GetManifest(done, force_up_version));
        }

        [Fact]
        public void GetManifest_CallersDuringALoadShareOneRequest_ThenAnsweredAtOnce()
        {
            // This callback is not awaited, so the helper call below arrives while the first load
            // may still be pending; Assert.Same shows both callers got one object.
            AssetBundleManifest first = null;
            MainManifest.GetManifest(manifest => first = manifest);
            AssetBundleManifest second = GetManifest();

            Assert.Same(first, second);
            Assert.Equal(new[] { "english_texts", "russian_texts" }, second.GetAllAssetBundles());
            Assert.Equal(MainManifest.State.Loaded, MainManifest.GetState());

            // With files cleared, the third callback must still fire before the next assert and
            // return the same manifest, while requests stays at 1.
            files.Clear();
            AssetBundleManifest third = null;
            MainManifest.GetManifest(manifest => third = manifest);
            Assert.Same(second, third);
            Assert.Equal(1, requests);
        }

        [Fact]
        public void CacheIndex_BumpsOnlineOnFirstLoadAfterTheDelayAndOnForcedUpdate()
        {
            GetManifest();
            Assert.Equal(1, PlayerPrefs.GetInt(cache_index_pref, 0));
            Assert.True(Caching.IsVersionCached(LoadManifestBundle.GetMainManifestURL(), new Hash128(0, 0, 0, 2)));

            // A new start within update_manifest_delay hours keeps the cached version.
            NewStart();
            Assert.NotNull(GetManifest());
            Assert.Equal(1, PlayerPrefs.GetInt(cache_index_pref, 0));
            Assert.Equal(1, requests);

            // A forced update raises the index from 1 to 2 and costs one more request.
            Assert.NotNull(GetManifest(true));
            Assert.Equal(2, PlayerPrefs.GetInt(cache_index_pref, 0));
            Assert.Equal(2, requests);

            // Offline, even a forced update keeps the index, and the cached version answers.
            Application.internetReachability = NetworkReachability.NotReachable;
            Assert.NotNull(GetManifest(true));
            Assert.Equal(2, PlayerPrefs.GetInt(cache_index_pref, 0));
            Assert.Equal(2, requests);
        }

        [Fact]
        public void GetManifest_StorageOffOrDisabled_AnswersNullAndNotFound()
        {
            // With storage disabled, the answer is null and the state becomes NotFound.
            OBTAVELSettings.settings.asset_bundle_storage_enabled = false;
            Assert.Null(GetManifest());
            Assert.Equal(MainManifest.State.NotFound, MainManifest.GetState());

            // Not found is settled: a later caller gets null at once.
            OBTAVELSettings.settings.asset_bundle_storage_enabled = true;
            bool answered = false;
            MainManifest.GetManifest(manifest => answered = manifest == null);
            Assert.True(answered);

            // The Disabled flag also gives null, even when forced, and no request is made anywhere
            // in this test.
            BundlesManager.settings.manifest_state = ManifestLogic.CheckAll | ManifestLogic.Disabled;
            Assert.Null(GetManifest(true));
            Assert.Equal(MainManifest.State.NotFound, MainManifest.GetState());
            Assert.Equal(0, requests);
        }

        /// <summary>
        /// Writes the given space-separated bundle names into a temp file named StandaloneLinux64
        /// and loads the AssetBundleManifest asset from it.
        /// </summary>
        static AssetBundleManifest LocalManifest(string bundle_names)
        {
            string path = Path.Combine(Path.GetTempPath(), "StandaloneLinux64");
            File.WriteAllText(path, "UnityFS\nAssetBundleManifest=" + bundle_names);
            return AssetBundle.LoadFromFile(path).LoadAsset<AssetBundleManifest>("AssetBundleManifest");
        }

        [Fact]
        public void UpdateAvailableLanguagesList_LocalLanguagesFirst_OtherNamesNotLocalized()
        {
            OBTAVELSettings.settings.localized_local_storage = new[] { Language.German };
            var manifest = LocalManifest("russian_texts german_texts readme_texts ui");

            MainManifest.UpdateAvailableLanguagesList(manifest);
            // German is local storage, so it comes first; Russian comes from russian_texts.
            Assert.Equal(new[] { Language.German, Language.Russian }, OBTAVELSettings.settings.available_languages);

            var not_localized = new List<string>();
            // Bundle names that map to no language, here readme_texts and ui, are collected into
            // not_localized.
            MainManifest.GetAvailableInManifes(manifest, not_localized);
            Assert.Equal(new[] { "readme_texts", "ui" }, not_localized);
        }

        [Fact]
        public void UpdateAvailableLanguagesList_KeepsTheListInTheEditorOrWithoutCheckLanguages()
        {
            var manifest = LocalManifest("russian_texts");
            // Neither editor mode nor a state without CheckLanguages may replace the list, so it
            // stays English only.
            Application.isEditor = true;
            MainManifest.UpdateAvailableLanguagesList(manifest);
            Application.isEditor = false;
            BundlesManager.settings.manifest_state = ManifestLogic.CheckHashVersion;
            MainManifest.UpdateAvailableLanguagesList(manifest);
            Assert.Equal(new[] { Language.English }, OBTAVELSettings.settings.available_languages);

            // A null manifest gives null and logs the path where the manifest must be placed.
            Assert.Null(MainManifest.GetAvailableInManifes(null, null));
            Assert.Contains("must be placed: " + url + "StandaloneLinux64/StandaloneLinux64", log.ToString());
        }
    }
}
