/*
 * Base for the tests. Each test gets a local HTTP server on a free port, which serves the files
 * table after an optional delay and counts requests. Each test also gets the module's static state
 * reset. Answer and Download start a call, then run engine frames until its callback fires,
 * failing after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;
using Xunit;

using OBTAVEL.AssetBundles;
using OBTAVEL.Integration;

// The module's state is static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the engine's part for each test, against a bundle server on 127.0.0.1 that serves
    /// files[path] (404 for others) and counts the requests.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        /// <summary>
        /// A manifest bundle in the stub's text form: the signature line, then the asset
        /// AssetBundleManifest listing two bundle names.
        /// </summary>
        protected const string manifest_text = "UnityFS\nAssetBundleManifest=english_texts russian_texts";
        /// <summary>
        /// Keyed by absolute request path, such as "/english_texts". It is read at each request, so
        /// a test may change entries between downloads.
        /// </summary>
        protected readonly Dictionary<string, (int status, string body)> files = new Dictionary<string, (int, string)>();
        protected readonly HttpListener server = new HttpListener();
        protected readonly string url;
        protected readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Incremented on the server's task through Interlocked. Tests compare it to the number of
        /// HTTP attempts they expect.
        /// </summary>
        protected int requests;
        /// <summary>
        /// Milliseconds each answer waits before it is written, which keeps a download in flight
        /// across frames.
        /// </summary>
        protected int delay_ms;

        protected EngineTest()
        {
            // Port 0 lets the system choose a free port. The probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(Serve);
            // The manifest sits in the platform folder under the folder's own name, matching the
            // LinuxPlayer mapping in PathInfo.
            files["/StandaloneLinux64/StandaloneLinux64"] = (200, manifest_text);
            files["/english_texts"] = (200, "UnityFS\ntitle=Hello");

            // Prefs, cache, Application values and both settings objects are static, so each test
            // starts them afresh.
            PlayerPrefs.DeleteAll();
            Caching.ClearCache();
            Application.isEditor = false;
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            OBTAVELSettings.settings = new OBTAVELSettings();
            BundlesManager.settings = new BundlesManager.Settings();
            // The language bundle's prefix now points at the platform folder on this server.
            BundlesManager.GetBundle(0).path.prefix = url + "StandaloneLinux64/";
            NewStart();
            // Debug.Log in the stub writes to the console, so its messages are captured in log for
            // the tests to check.
            Console.SetOut(log);
        }

        /// <summary>
        /// A new start of the game: no manifest loaded yet, the prefs kept.
        /// </summary>
        protected static void NewStart()
        {
            MainManifest.Unload();
            // manifest_state is a private static field, so it is reset through reflection. Prefs
            // are left as they are, as after a restart.
            typeof(MainManifest).GetField("manifest_state", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, MainManifest.State.Empty);
        }

        async Task Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await server.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref requests);
                await Task.Delay(delay_ms);
                (int status, string body) answer = files.TryGetValue(context.Request.Url.AbsolutePath, out var found) ? found : (404, string.Empty);
                context.Response.StatusCode = answer.status;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer.body));
                context.Response.Close();
            }
        }

        protected static void RunFrames(Func<bool> done)
        {
            // Runs a frame every 5 ms for up to ten seconds, then asserts, so a hang fails the
            // test instead of blocking it.
            for (DateTime until = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < until; Thread.Sleep(5))
            {
                EngineHost.Frame();
            }
            Assert.True(done());
        }

        /// <summary>
        /// Starts a call with its callback, then runs frames until the callback has answered.
        /// </summary>
        protected static T Answer<T>(Action<Action<T>> start)
        {
            T result = default(T);
            bool answered = false;
            start(value => { result = value; answered = true; });
            RunFrames(() => answered);
            return result;
        }

        protected static AssetBundle Download(LoadAssetBundle loader)
        {
            // The callback is registered before the load starts.
            return Answer<AssetBundle>(done => loader.OnComplete(done).LoadOnZeroScene());
        }

        public void Dispose()
        {
            // Closing the listener ends Serve. Later requests to the URL then fail as network
            // errors.
            server.Close();
        }
    }
}
