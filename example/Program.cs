// Plays the engine's part (frames) through the stand-in in stubs/UnityEngine, against a bundle
// server at the URL given: dotnet run --project example -- URL
using System;
using System.Threading;

using UnityEngine;

using Languages;
using OBTAVEL.AssetBundles;
using OBTAVEL.Integration;

PathInfo bundle_path = BundlesManager.GetBundle(0).path;
bundle_path.prefix = args[0].TrimEnd('/') + "/" + PathInfo.GetPlatformFolderName() + "/";

AssetBundleManifest manifest = null;
bool answered = false;
// The callback only records the answer. It can come only while frames run, so the wait loop below
// ends once it fires.
MainManifest.GetManifest(result => { manifest = result; answered = true; });
RunFramesUntilAnswered();
Console.WriteLine("Manifest: " + (manifest ? string.Join(", ", manifest.GetAllAssetBundles()) : "none") + "; state: " + MainManifest.GetState());
if (!manifest) { return 1; }

MainManifest.UpdateAvailableLanguagesList(manifest);
Language[] languages = OBTAVELSettings.settings.available_languages;
Console.WriteLine("Languages: " + string.Join(", ", languages));

AssetBundle bundle = null;
// answered is shared with RunFramesUntilAnswered, so it is reset before the next wait.
answered = false;
// Loads the last listed language. For English this gives the prefix followed by "english_texts".
new LoadAssetBundle(bundle_path.Path(languages[languages.Length - 1])).OnComplete(result => { bundle = result; answered = true; }).LoadOnZeroScene();
RunFramesUntilAnswered();
Console.WriteLine("Bundle: " + (bundle ? bundle.name + " holds " + string.Join(", ", bundle.GetAllAssetNames()) : "none"));
return bundle ? 0 : 1;

void RunFramesUntilAnswered()
{
    // One engine frame per pass, with about 15 ms between frames. There is no timeout.
    while (!answered)
    {
        EngineHost.Frame();
        Thread.Sleep(15);
    }
}
