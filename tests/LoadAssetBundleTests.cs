/*
 * Tests LoadAssetBundle and LoadManifestBundle against the local server. They cover versioned
 * downloads and the cache, waiting for the network and a pause, 404 answers and retries after
 * errors, local files, and the manifest bundle.
 */
using System.IO;

using UnityEngine;
using Xunit;

using OBTAVEL.AssetBundles;

namespace Tests
{
    public class LoadAssetBundleTests : EngineTest
    {
        [Fact]
        public void Download_WaitsForTheNetwork_LogsToAnalytics_DropsOlderVersions()
        {
            Assert.Equal("english_texts", Download(new LoadAssetBundle(url + "english_texts").SetVersion(1)).name);

            // While offline, twenty frames pass with the request count still 1, so the second
            // download has not reached the server. The 300 ms delay keeps it in flight once it
            // starts.
            Application.internetReachability = NetworkReachability.NotReachable;
            delay_ms = 300;
            var loader = new LoadAssetBundle(url + "english_texts").SetVersion(2);
            AssetBundle result = null;
            loader.OnComplete(bundle => result = bundle).LoadOnZeroScene();
            for (int i = 0; i < 20; i++) { EngineHost.Frame(); System.Threading.Thread.Sleep(10); }
            Assert.Equal(1, requests);

            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            // One frame lets the request start; the pause then arrives while it is in flight,
            // which the "Download paused" check relies on.
            EngineHost.Frame();
            EngineHost.Pause(true);
            RunFrames(() => result);

            // Version n is cached under Hash128(0, 0, 0, n): storing version 2 removed version 1.
            Assert.True(Caching.IsVersionCached(url + "english_texts", new Hash128(0, 0, 0, 2)));
            Assert.False(Caching.IsVersionCached(url + "english_texts", new Hash128(0, 0, 0, 1)));
            Assert.Contains("Download Started", log.ToString());
            Assert.Contains("Download paused", log.ToString());
            Assert.Contains("Download Done", log.ToString());
        }

        [Fact]
        public void CachedVersion_LoadsWithTheServerGone()
        {
            Download(new LoadAssetBundle(url + "english_texts").SetVersion(3));
            // With the server closed, the bundle still loads because the stub serves a cached name
            // and hash from Caching without HTTP.
            server.Close();
            var loader = new LoadAssetBundle(url + "english_texts").SetVersion(3);
            Assert.True(loader.IsCached());
            Assert.True(Download(loader));
        }

        [Fact]
        public void NotFound_EndsWithNull_InTheEditorAndADesktopPlayer()
        {
            // french_texts is not in files, so both loads get 404. They end null after one request
            // each, two in all.
            Application.isEditor = true;
            Assert.Null(Download(new LoadAssetBundle(url + "french_texts")));
            Application.isEditor = false;
            Application.platform = RuntimePlatform.WindowsPlayer;
            Assert.Null(Download(new LoadAssetBundle(url + "french_texts")));
            Assert.Equal(2, requests);
        }

        [Fact]
        public void ErrorsAndNoBundle_RetriedWhileAttemptsLast_ThenNull()
        {
            Application.isEditor = true;
            files["/broken"] = (500, string.Empty);
            files["/text"] = (200, "no bundle");
            // With AllowRestartAfterError(2), a 500 and a text without the signature line each
            // take two requests before null, so the count goes 2, then 4.
            Assert.Null(Download(new LoadAssetBundle(url + "broken").AllowRestartAfterError(2)));
            Assert.Equal(2, requests);
            Assert.Null(Download(new LoadAssetBundle(url + "text").AllowRestartAfterError(2)));
            Assert.Equal(4, requests);
        }

        [Fact]
        public void LocalFile_LoadsAtOnceOrOnZeroScene()
        {
            string path = Path.Combine(Path.GetTempPath(), "local_texts");
            File.WriteAllText(path, "UnityFS\ntitle=Hello");
            // Load reads a file path at once. The bundle takes the file's name.
            Assert.Equal("local_texts", new LoadAssetBundle(path).Load().name);
            Assert.Equal(new[] { "title" }, Download(new LoadAssetBundle(path)).GetAllAssetNames());
        }

        [Fact]
        public void LoadManifestBundle_GivesTheManifest_OrNullAtTheFirstError()
        {
            var manifest = Answer<AssetBundleManifest>(done => new LoadManifestBundle(url + "StandaloneLinux64/StandaloneLinux64").OnComplete(done).LoadOnZeroScene());
            Assert.Equal(new[] { "english_texts", "russian_texts" }, manifest.GetAllAssetBundles());

            files["/StandaloneLinux64/StandaloneLinux64"] = (500, manifest_text);
            // After one successful request, the 500 answer makes the count two, so the first error
            // ends with null without a retry.
            Assert.Null(Answer<AssetBundleManifest>(done => new LoadManifestBundle().OnComplete(done).SetVersion(2).LoadOnZeroScene()));
            Assert.Equal(2, requests);
        }
    }
}
