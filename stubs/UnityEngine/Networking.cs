// Stand-in for Unity's UnityEngine.Networking (the engine can't run here): an asset bundle request
// is a plain HTTP GET, answered from Caching where the name and hash are cached.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly string url;
        readonly Hash128 hash;
        HttpResponseMessage response;
        internal string text;

        internal UnityWebRequest(string url, Hash128 hash)
        {
            this.url = url;
            this.hash = hash;
        }

        public long responseCode { get; private set; }
        public bool isNetworkError { get; private set; }
        public string error { get; private set; }
        internal string bundleName { get { return Caching.BundleName(url); } }

        public AsyncOperation Send()
        {
            return new AsyncOperation { task = Get() };
        }

        async Task Get()
        {
            if (Caching.bundles.TryGetValue((bundleName, hash), out text)) { return; }
            try
            {
                response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                responseCode = (long)response.StatusCode;
                text = await response.Content.ReadAsStringAsync(cancel.Token);
                if (responseCode >= 400)
                {
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else if (!hash.Equals(default(Hash128)) && AssetBundle.FromText(bundleName, text) != null)
                {
                    Caching.bundles[(bundleName, hash)] = text;
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }

        public string GetResponseHeader(string name)
        {
            var answer = response;
            if (answer == null) { return null; }
            return answer.Content.Headers.TryGetValues(name, out var values) || answer.Headers.TryGetValues(name, out values) ? string.Join(",", values) : null;
        }

        public void Abort()
        {
            cancel.Cancel();
        }

        public void Dispose()
        {
            cancel.Dispose();
        }
    }

    public static class UnityWebRequestAssetBundle
    {
        /// <summary>
        /// This stub ignores the crc argument. Unity checks a non-zero crc against the downloaded
        /// bundle and fails the request where they differ.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc)
        {
            return new UnityWebRequest(uri, hash);
        }
    }

    public class DownloadHandlerAssetBundle
    {
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            return www.text == null || www.error != null ? null : AssetBundle.FromText(www.bundleName, www.text);
        }
    }
}
