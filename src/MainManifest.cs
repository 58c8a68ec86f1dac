/*
 * Keeps one shared AssetBundleManifest in static state and hands it to callers through callbacks.
 * GetManifest answers at once from the stored instance, joins a download already running, or
 * starts a LoadManifestBundle. That loader's first listener is BufferManifest, which records the
 * result before the caller's callback runs. LoadAssetBundle runs a coroutine that loads a bundle
 * from a local file, or downloads it through Unity's cache keyed by a Hash128 version, with
 * network waiting, retries and a 404 update-app dialogue. The cache version is the global assets
 * version times a counter kept in PlayerPrefs, so bumping the counter forces a fresh download.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Languages;
using OBTAVEL.Integration;
using OBTAVEL.SceneManagement;

using UnityExtensions;
using UnityEngine.Networking;

namespace OBTAVEL.AssetBundles
{
    public static class MainManifest
    {
        /// <summary>
        /// Empty is the default before any request and is set again while a download runs. Unloaded
        /// comes only from Unload(). Loaded and NotFound are the final states that GetManifest
        /// serves without loading.
        /// </summary>
        public enum State : byte { Empty, Unloaded, Loaded, NotFound }

        const string timeCheckManifestPref = "MainManifestLastTime";

        /// <summary>
        /// PlayerPrefs key for the counter that feeds the version multiplier. It is read modulo 15,
        /// so the multiplier stays between 1 and 16.
        /// </summary>
        const string lastManifestCachePref = "MainManifestCacheVersion";

        static AssetBundleManifest instance;
        static State manifest_state;

        /// <summary>
        /// Non-null only while a download is running; BufferManifest sets it back to null.
        /// </summary>
        static LoadManifestBundle loader;

        public static State GetState()
        {
            return manifest_state;
        }

        /// <summary>
        /// Forcing skips the stored result but still joins a running loader instead of starting a
        /// second one. After Unload() the manifest is reloaded with the current counter, which is
        /// not bumped.
        /// </summary>
        public static void GetManifest(Action<AssetBundleManifest> result_call, bool force_up_version = false)
        {
            if (result_call == null) { throw new ArgumentNullException("resul_call"); }

            if (!force_up_version)
            {
                // NotFound also answers at once, passing the stored null.
                if (manifest_state == State.Loaded || manifest_state == State.NotFound)
                {
                    result_call.Invoke(instance);
                    return;
                }
            }

            if (loader != null)
            {
                loader.OnComplete(result_call);
                return;
            }

            if (IsEnabledManifestLogic())
            {
                int hour_delay = BundlesManager.settings.update_manifest_delay;

                // Example: a stored 14 gives index 14, and a bump stores 15. The next read gives
                // 15 % 15 = 0, so the counter wraps.
                int cacheIndex = PlayerPrefs.GetInt(lastManifestCachePref, 0) % 15;

                // When offline the counter is left alone, so the already cached version can still
                // be found.
                if (Application.internetReachability != NetworkReachability.NotReachable)
                {
                    if (force_up_version || manifest_state == State.Empty)
                    {
                        // The counter is bumped when forced, when no delay is configured, or when
                        // the configured number of hours has passed since the stored time. The
                        // time is stamped only when a delay is in use.
                        if (force_up_version || hour_delay <= 0 || Utils.HasTimePassed(timeCheckManifestPref, hour_delay, true))
                        {
                            cacheIndex++;
                            PlayerPrefs.SetInt(lastManifestCachePref, cacheIndex);
                            if(hour_delay > 0) { Utils.SetCurrentTimeToPref(timeCheckManifestPref); }
                        }
                    }
                }


                StartLoadManiferst(result_call, (uint)cacheIndex);
            }
            else
            {
                // With the logic disabled, the null result is delivered at once, and later calls
                // keep returning it from the NotFound state.
                manifest_state = State.NotFound;
                result_call.Invoke(null);
            }
        }

        /// <summary>
        /// Holds a callback and passes it whatever manifest is stored at the moment Call() runs,
        /// not when the object was made.
        /// </summary>
        internal class CallResult
        {
            public Action<AssetBundleManifest> result_call;
            public CallResult(Action<AssetBundleManifest> result_call)
            {
                this.result_call = result_call;
            }

            public void Call()
            {
                result_call.Invoke(MainManifest.instance);
            }
        }

        /// <summary>
        /// Only drops the reference; the next GetManifest loads again.
        /// </summary>
        public static void Unload()
        {
            instance = null;
            manifest_state = State.Unloaded;
        }

        public static bool IsEnabledManifestLogic()
        {
            // Both the global storage switch and the absence of the Disabled flag are needed.
            return OBTAVELSettings.settings.asset_bundle_storage_enabled && !BundlesManager.settings.manifest_state.HasState(ManifestLogic.Disabled);
        }

        public static void UpdateAvailableLanguagesList(AssetBundleManifest manifest)
        {
            // Unity object truthiness, so a destroyed manifest counts as missing. Languages are
            // read only when the CheckLanguages flag is set.
            if (manifest && BundlesManager.settings.manifest_state.HasState(ManifestLogic.CheckLanguages))
            {
                var languages = GetAvailableInManifes(manifest, null);

                // In the editor the configured language list is kept unchanged.
                if (languages != null && !Application.isEditor)
                {
                    OBTAVELSettings.settings.available_languages = languages;
                }
            }
        }

        /// <summary>
        /// Returns the locally stored languages, followed by every bundle name that parses
        /// case-insensitively as a Language once the postfix of bundle 0 is stripped. Example: a
        /// name of 10 characters with a 3-character postfix parses its first 7. Names that fail to
        /// parse, including names shorter than the postfix, go into not_localized_result when it is
        /// provided.
        /// </summary>
        public static Language[] GetAvailableInManifes(AssetBundleManifest manifest, List<string> not_localized_result)
        {
            if (manifest)
            {
                string[] assets = manifest.GetAllAssetBundles();

                int postfixLen = BundlesManager.GetBundle(0).path.postfix.Length;

                List<Language> result = new List<Language>(16);

                // Local languages come first; the Contains check keeps manifest entries from
                // repeating them.
                result.AddRange(OBTAVELSettings.settings.localized_local_storage);

                for (int i = 0; i < assets.Length; i++)
                {
                    try
                    {
                        var myLang = (Language)System.Enum.Parse(typeof(Language), assets[i].Remove(assets[i].Length - postfixLen), true);
                        if (!result.Contains(myLang))
                        {
                            result.Add(myLang);
                        }
                    }
                    catch
                    {
                        if (not_localized_result != null)
                        {
                            not_localized_result.Add(assets[i]);
                        }
                    }
                }

                return result.ToArray();
            }
            else if (Debug.isDebugBuild && Application.isPlaying)
            {
                // This warning appears only in development builds while playing; in either case
                // the method returns null.
                Debug.LogWarning("Main Asset Bundle Manifest are not found and added available languages skipped.\nAsset Bundle with main Manifest must be placed: " + LoadManifestBundle.GetMainManifestURL());
            }
            return null;
        }

        /// <summary>
        /// Runs as the loader's first listener, so the state is final before the caller's callback
        /// sees it. Clearing the loader lets the next call start a new download.
        /// </summary>
        static void BufferManifest(AssetBundleManifest manifest)
        {
            if (manifest == null)
            {
                manifest_state = State.NotFound;
                instance = null;
            }
            else
            {
                instance = manifest;
                manifest_state = State.Loaded;
            }
            loader = null;
        }

        static void StartLoadManiferst(Action<AssetBundleManifest> result_call, uint versionOffset)
        {
            manifest_state = State.Empty;
            loader = new LoadManifestBundle();
            // Version = global version × (offset + 1). Example: global 5 with offset 2 gives 15. A
            // different counter gives a different Hash128, and Unity's cache then treats the
            // bundle as not yet cached.
            loader.OnComplete(BufferManifest).OnComplete(result_call).SetVersion(OBTAVELSettings.settings.global_assets_version * (versionOffset + 1)).LoadOnZeroScene();
        }
    }

    /// <summary>
    /// The identifier is either a URL or a file path. The setters return this so calls can be
    /// chained before loading starts.
    /// </summary>
    public class LoadAssetBundle : LoadableObject
    {
        public string bundle_url { get { return identifier; } }
        public Hash128 bundle_hash;
        public bool allow_wait_connection = true;
        public bool allow_update_app_dialogue = true;
        /// <summary>
        /// Counts tolerated failures. With 3, IsBreakOnError lets three errors through (3→2→1→0)
        /// and ends the load with null on the fourth.
        /// </summary>
        public int allowed_attempts = 3;
        /// <summary>
        /// When true, there is no network wait, no pause handler and no offline panel; every
        /// unsubscribe below checks this flag.
        /// </summary>
        bool cached_version;
        /// <summary>
        /// Also suppresses repeated analytics for the same message and blocks the offline panel
        /// after the first error.
        /// </summary>
        string last_error = string.Empty;

        public event Action<AssetBundle> OnLoadDone;

        protected AsyncOperation load_operation;

        WarningPanel network_panel;



        public LoadAssetBundle(string bundle_url) : base(bundle_url)
        {
        }

        /// <summary>
        /// Synchronous file load: listeners get the bundle, or null if loading fails, and are then
        /// cleared before Dispose.
        /// </summary>
        public virtual AssetBundle Load()
        {
            loadPrepared = true;
            var assetBundle = AssetBundle.LoadFromFile(identifier);

            CallLoadDoneEvent(assetBundle);

            Dispose();

            return assetBundle;
        }

        public LoadAssetBundle OnComplete(Action<AssetBundle> callback)
        {
            OnLoadDone += callback;
            return this;
        }

        public LoadAssetBundle SetGlobalVersion()
        {
            bundle_hash = new Hash128(0u, 0u, 0u, OBTAVELSettings.settings.global_assets_version);
            return this;
        }

        /// <summary>
        /// The version fills only the last Hash128 component; Unity's cache uses the whole hash as
        /// the version key.
        /// </summary>
        public LoadAssetBundle SetVersion(uint version)
        {
            bundle_hash = new Hash128(0u, 0u, 0u, version);
            return this;
        }

        public LoadAssetBundle SetHash(Hash128 hash)
        {
            bundle_hash = hash;
            return this;
        }

        public LoadAssetBundle SetWaitNetworkReachable(bool is_wait_connection)
        {
            allow_wait_connection = is_wait_connection;
            return this;
        }

        public LoadAssetBundle AllowUpdateApp(bool allow)
        {
            allow_update_app_dialogue = allow;
            return this;
        }

        public LoadAssetBundle AllowRestartAfterError(bool allow)
        {
            // true allows three extra tries, false allows none, so the first error ends the load.
            allowed_attempts = allow ? 3 : 0;
            return this;
        }

        public LoadAssetBundle AllowRestartAfterError(int attempts)
        {
            allowed_attempts = attempts;
            return this;
        }

        /// <summary>
        /// Clears the done flags so the same object can load again from the new location.
        /// </summary>
        internal LoadAssetBundle SetURL(string url)
        {
            Reset();
            identifier = url;
            return this;
        }

        public override float progress
        {
            // Reports 1 once done, 0 before an operation exists, and the operation's own progress
            // in between.
            get { return isDone ? 1 : load_operation == null ? 0 : load_operation.progress; }
        }

        public override void Dispose()
        {
            base.Dispose();
            OnLoadDone = null;
        }

        public bool IsCached()
        {
            return Caching.IsVersionCached(bundle_url, bundle_hash);
        }

        protected override IEnumerator GetInstruction()
        {
            // An unset hash falls back to the global assets version.
            if (bundle_hash.Equals(default(Hash128)))
            {
                SetGlobalVersion();
            }

            if (IsValidURL())
            {
                cached_version = IsCached();
                if (BundlesManager.settings.debug_mode) { Debug.Log("LoadAssetBundle Start URL: " + bundle_url + " Cached: " + cached_version); }
                if (!cached_version)
                {
                    // Waits for the network only for uncached bundles; StillWaitReachable stops
                    // the wait if waiting is off or the load has finished.
                    yield return NetworkReachabilityHandler.WaitAllowLoading(StillWaitReachable);

                    ApplicationEventAgent.OnPause += ApplicationPauseAgent_Event;
                    AnalyticsManager.Log(AnalyticsEvents.Loading, "Download Started", "AssetBundle");
                }
                // стартуем загрузку AssetBundle
                while (!isDone)
                {
                    // Passing the hash lets Unity serve the cached copy. A CRC of 0 skips the CRC
                    // check, and each attempt's request is disposed by using.
                    using (UnityWebRequest webRequest = UnityWebRequestAssetBundle.GetAssetBundle(bundle_url, bundle_hash, 0))
                    {
                        load_operation = webRequest.Send();

                        // The wait also ends if isDone becomes true while the request is still
                        // running.
                        while (!load_operation.isDone && !isDone)
                        {
                            yield return null;

                            if (!cached_version)
                            {
                                if(content_length == 0)
                                {
                                    // Read only once, from the first frame where the header
                                    // parses.
                                    Int64.TryParse(webRequest.GetResponseHeader("Content-Length"), out content_length);
                                }
                                HandleNotReachableMessage();
                            }
                        }

                        // The load finished elsewhere, so the request is aborted and the retry
                        // loop ends.
                        if (isDone)
                        {
                            if (!cached_version)
                            {
                                ApplicationEventAgent.OnPause -= ApplicationPauseAgent_Event;
                            }
                            webRequest.Abort(); break;
                        }
                        
                        if (webRequest.responseCode == 404)
                        {
                            // Without the dialogue, or on editor and desktop, a 404 ends the load
                            // with a null bundle.
                            if (allow_update_app_dialogue == false || IsEditorOrStandalone()) { BreakLoad(null); break; }

                            if (!cached_version)
                            {
                                ApplicationEventAgent.OnPause -= ApplicationPauseAgent_Event;
                            }

                            ServiceMessage.Hide(0);
                            WarningPanel.ShowUpdateApplication();
                            AnalyticsManager.Log(AnalyticsEvents.Loading, "Download EROR", "Not found " + bundle_url);
                            // After the update dialogue, the coroutine never finishes, so no
                            // completion callback fires.
                            while (true)
                            {
                                yield return null;
                            }
                        }
                        else if (webRequest.isNetworkError || !string.IsNullOrEmpty(webRequest.error))
                        {
                            // Counts one failure; if attempts remain, the loop waits and retries.
                            if (IsBreakOnError(webRequest.error + "|Code:" + webRequest.responseCode))
                            {
                                break;
                            }
                        }
                        else if (DownloadHandlerAssetBundle.GetContent(webRequest) is AssetBundle assetBundle)
                        {
                            if (!cached_version)
                            {
                                AnalyticsManager.Log(AnalyticsEvents.Loading, "Download Done", "AssetBundle");
                                // Leaves only the current hash of this URL in the cache.
                                PathInfo.ClearOtherCachedVersions(bundle_url, bundle_hash);
                            }
                            BreakLoad(assetBundle);
                            break;
                        }
                        else if (IsBreakOnError("Bundle is Null|Code:" + webRequest.responseCode))
                        {
                            break;
                        }
                    }

                    // On editor and desktop, or when waiting is off, the same error is counted a
                    // second time. Example: with 1 attempt, the first error brings it to 0, and
                    // this call then ends the load.
                    if ((!allow_wait_connection || IsEditorOrStandalone()) && IsBreakOnError(last_error))
                    {
                        break;
                    }

                    // Retry delay: half a second in the editor, three seconds elsewhere.
                    yield return new WaitForSeconds(Application.isEditor ? 0.5f : 3);
                }

                // A loader finished elsewhere, also while it waits between retries, drops its
                // pause handler and network panel here.
                if (isDone)
                {
                    if (!cached_version)
                    {
                        ApplicationEventAgent.OnPause -= ApplicationPauseAgent_Event;
                    }
                    if (network_panel != null) { network_panel.HideMessage(); }
                }
            }
            else
            {
                if (BundlesManager.settings.debug_mode) { Debug.Log("LoadAssetBundle Start local: " + bundle_url); }
                // стартуем загрузку AssetBundle
                load_operation = AssetBundle.LoadFromFileAsync(bundle_url);
                while (!load_operation.isDone)
                {
                    yield return null;
                }
                
                OnLoadDoneReturn((load_operation as AssetBundleCreateRequest).assetBundle);
            }

            // Cleared so progress falls back to 1 or 0.
            load_operation = null;
        }

        /// <summary>
        /// Removes the pause handler and hides both messages before delivering the result, which
        /// may be null.
        /// </summary>
        private void BreakLoad(AssetBundle result)
        {
            if (!cached_version)
            {
                ApplicationEventAgent.OnPause -= ApplicationPauseAgent_Event;
            }

            ServiceMessage.Hide(0);

            if (network_panel != null)
            {
                network_panel.HideMessage();
            }
            OnLoadDoneReturn(result);
        }

        /// <summary>
        /// With no listener the bundle is never handed on, so it stays loaded. Unlike
        /// CallLoadDoneEvent, this does not clear the listeners.
        /// </summary>
        protected void OnLoadDoneReturn(AssetBundle assetBundle)
        {
            if (OnLoadDone == null)
            {
                Debug.LogError("LoadAssetBundle: Download '" + (assetBundle ? assetBundle.name : bundle_url) + "' has no receiver for OnComplete callback. Is left in memory permanently. It is strongly recommended to manage the downloaded AssetBundles for free resources.");
                return;
            }

            OnLoadDone(assetBundle);
        }

        internal void CallLoadDoneEvent(AssetBundle bundle)
        {
            if (OnLoadDone != null)
            {
                OnLoadDone(bundle);
                OnLoadDone = null;
            }
        }

        internal LoadAssetBundle Reset()
        {
            isDone = false;
            loadPrepared = false;
            return this;
        }

        void ApplicationPauseAgent_Event(bool is_pause)
        {
            AnalyticsManager.Log(AnalyticsEvents.Loading, "Download " + (is_pause ? "paused" : "unpaused"), string.IsNullOrEmpty(last_error) ? "no errors." : last_error);
        }

        bool StillWaitReachable()
        {
            return allow_wait_connection && !isDone;
        }

        /// <summary>
        /// Shows the offline panel only while a level is loading, the device is offline and no
        /// error has been recorded yet. It hides the panel once either condition ends. The
        /// reference is kept after hiding, so the panel is created at most once per loader.
        /// </summary>
        void HandleNotReachableMessage()
        {
            if (string.IsNullOrEmpty(last_error))
            {
                bool new_show_stage = SceneLoaderBase.IsLoadingLevel();
                if (network_panel)
                {
                    if (!new_show_stage || Application.internetReachability != NetworkReachability.NotReachable)
                    {
                        network_panel.HideMessage();
                    }
                }
                else if (new_show_stage && Application.internetReachability == NetworkReachability.NotReachable)
                {
                    network_panel = WarningPanel.Show(NetworkReachabilityHandler.LangTextWaitNetworcConnection(), true, true);
                }
            }
        }

        bool IsBreakOnError(string error_message)
        {
            // Every error is logged, but analytics gets only messages that differ from the
            // previous one.
            Debug.LogError("LoadAssetBundle: " + error_message + ". URL: " + bundle_url);

            if (!string.IsNullOrEmpty(error_message) && last_error != error_message)
            {
                AnalyticsManager.Log(AnalyticsEvents.Loading, "Download EROR", "AssetBundle " + error_message);
            }

            if (allowed_attempts < 1)
            {
                BreakLoad(null);
                return true;
            }
            else
            {
                allowed_attempts--;
            }

            last_error = error_message;
            return false;
        }

        bool IsEditorOrStandalone()
        {
            // Editor, Windows player and macOS player count as desktop here; other platforms do
            // not.
            if (Application.isEditor) { return true; }

            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.OSXPlayer: return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Manifest loader: no update dialogue and no retries, so any error ends with null. Its own
    /// OnLoadDone hides the base event, and the constructor links the two through OnBundleLoadDone.
    /// </summary>
    public class LoadManifestBundle : LoadAssetBundle
    {
        public event Action<AssetBundleManifest> OnLoadDone;

        public LoadManifestBundle() : this(GetMainManifestURL())
        {
        }

        public LoadManifestBundle(string manifest_url) : base(manifest_url)
        {
            allow_update_app_dialogue = false;
            allowed_attempts = 0;
            base.OnLoadDone += OnBundleLoadDone;
        }

        /// <summary>
        /// Returns the manifest type, so MainManifest can chain a second manifest callback before
        /// SetVersion.
        /// </summary>
        public LoadManifestBundle OnComplete(Action<AssetBundleManifest> callback)
        {
            OnLoadDone += callback;
            return this;
        }

        void OnBundleLoadDone(AssetBundle bundle)
        {
            // Extracts the "AssetBundleManifest" asset and passes it on. The bundle is unloaded
            // with false on the next frame, which keeps the extracted manifest. Listeners are
            // cleared after one delivery.
            if (bundle)
            {
                AssetBundleManifest manifest = bundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");

                if (OnLoadDone != null) { OnLoadDone(manifest); }

                NextFrameCall.Add(delegate { bundle.Unload(false); });
            }
            else if (OnLoadDone != null)
            {
                OnLoadDone(null);
            }
            OnLoadDone = null;
        }

        public static string GetMainManifestURL()
        {
            // Built from bundle 0's prefix and the platform folder, resolved for Language.Default.
            var info = BundlesManager.GetBundle(0).path;
            string platformFolderForAssetBundles = PathInfo.GetPlatformFolderName();
            return new PathInfo(info.prefix, platformFolderForAssetBundles).Path(Language.Default);
        }
    }
}
