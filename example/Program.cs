// Does the host's part, as a game would, with the engine stand-in playing Unity: lays out a
// build's bundles and manifest, then loads, instantiates and releases a prefab and loads a scene.
using System;
using System.IO;
using System.Linq;
using SoftReferenceableAssets;
using SoftReferenceableAssets.SceneManagement;
using UnityEngine;
using SceneManager = SoftReferenceableAssets.SceneManagement.SceneManager;

Engine.Start();

string bundlesDirectory = Path.Combine(Shared.GetBuildDirectory(), Shared.c_BundlesSubfolder);
Directory.CreateDirectory(bundlesDirectory);
File.WriteAllLines(Path.Combine(bundlesDirectory, "props"), new[] { "Assets/Props/Crate.prefab" });
File.WriteAllLines(Path.Combine(bundlesDirectory, "materials"), new[] { "Assets/Materials/Wood.mat" });
File.WriteAllLines(Path.Combine(bundlesDirectory, "town"), new[] { "Assets/Scenes/Town.unity" });

AssetID crateID = new AssetID(0, 0, 0, 1);
AssetID townID = new AssetID(0, 0, 0, 2);
AssetBundleManifest manifest = new AssetBundleManifest(Shared.c_BundlesSubfolder);
manifest.AddAssetLocation(crateID, new AssetLocation("props", "Assets/Props/Crate.prefab"));
manifest.AddAssetLocation(townID, new AssetLocation("town", "Assets/Scenes/Town.unity"));
// Records materials as a dependency of props, where the crate lives; the bundle list printed after
// the load shows which bundles the runtime opened.
manifest.AddBundleDependencies("props", new[] { "materials" });
manifest.SerializeToDisk(Path.Combine(Shared.GetBuildDirectory(), Shared.c_ManifestFileName), SerializationFormat.Binary);

string LoadedBundles() => string.Join(", ", AssetBundle.GetAllLoadedAssetBundles().Select(bundle => bundle.name).OrderBy(name => name));

SoftReference<GameObject> crate = new SoftReference<GameObject>(crateID);
LoadResult? loadResult = null;
crate.LoadAsync((id, result) => loadResult = result);
// Pumps frames until the load callback has set loadResult.
while (loadResult == null)
{
    Engine.RunFrame();
}
Console.WriteLine($"Loaded {crate.Name}: {loadResult}; loaded bundles: {LoadedBundles()}");

GameObject instance = Utils.Instantiate(crate);
Console.WriteLine($"Instantiated {instance.name}");
crate.Release();
UnityEngine.Object.Destroy(instance);
for (int i = 0; i < 3; i++)
{
    Engine.RunFrame();
}
Console.WriteLine($"Released and destroyed; loaded bundles: [{LoadedBundles()}]");

ILoadSceneAsyncOperation operation = SceneManager.LoadSceneAsync(new SceneReference(townID));
operation.AllowSceneActivation = false;
while (!operation.IsLoadedButNotActivated)
{
    Engine.RunFrame();
    Console.WriteLine($"Scene progress: {operation.Progress:0.00}");
}
operation.AllowSceneActivation = true;
while (!operation.IsDone)
{
    Engine.RunFrame();
}
Console.WriteLine($"Scene loaded: {UnityEngine.SceneManagement.SceneManager.GetSceneAt(0).path} (progress {operation.Progress:0.00})");
