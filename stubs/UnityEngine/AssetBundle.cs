// Stand-in for Unity's UnityEngine assembly (the engine can't run here): asset bundles and their
// cache. A stand-in bundle is a text file: the signature line "UnityFS" that real bundles start
// with, then one asset a line, name=value. The asset AssetBundleManifest holds the bundle names,
// separated by spaces.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal Task task;

        public bool isDone { get { return task.IsCompleted; } }

        public float progress { get { return isDone ? 1 : 0; } }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get { return ((Task<AssetBundle>)task).Result; } }
    }

    public class AssetBundle : Object
    {
        string[] lines;

        // null where the text is no bundle.
        internal static AssetBundle FromText(string name, string text)
        {
            string[] lines = text.Split('\n').Select(line => line.Trim()).ToArray();
            return lines[0] == "UnityFS" ? new AssetBundle { name = name, lines = lines } : null;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? FromText(Path.GetFileName(path), File.ReadAllText(path)) : null;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest { task = Task.Run(() => LoadFromFile(path)) };
        }

        public string[] GetAllAssetNames()
        {
            return lines.Where(line => line.Contains('=')).Select(line => line.Remove(line.IndexOf('='))).ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string asset = lines.FirstOrDefault(line => line.StartsWith(name + "="));
            if (asset == null || typeof(T) != typeof(AssetBundleManifest)) { return null; }
            return new AssetBundleManifest { bundles = asset.Substring(name.Length + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries) } as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            Destroy(this);
        }
    }

    public class AssetBundleManifest : Object
    {
        internal string[] bundles;

        public string[] GetAllAssetBundles()
        {
            return (string[])bundles.Clone();
        }
    }

    // Bundles downloaded with a non-zero hash, kept in memory by name (the URL's last part) and hash.
    public static class Caching
    {
        internal static readonly ConcurrentDictionary<(string, Hash128), string> bundles = new ConcurrentDictionary<(string, Hash128), string>();

        internal static string BundleName(string url)
        {
            return url.Substring(url.LastIndexOf('/') + 1);
        }

        public static bool IsVersionCached(string url, Hash128 hash)
        {
            return bundles.ContainsKey((BundleName(url), hash));
        }

        public static bool ClearOtherCachedVersions(string assetBundleName, Hash128 hash)
        {
            foreach (var key in bundles.Keys.Where(key => key.Item1 == assetBundleName && key.Item2 != hash))
            {
                bundles.TryRemove(key, out _);
            }
            return true;
        }

        public static bool ClearCache()
        {
            bundles.Clear();
            return true;
        }
    }
}
