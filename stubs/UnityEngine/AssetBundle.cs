// Stand-in for the Unity engine, which does not run here: an asset bundle is a text file that
// lists the asset paths it holds, one a line.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> s_loadedBundles = new Dictionary<string, AssetBundle>();

        private readonly string m_fullPath;
        private readonly string[] m_assetPaths;
        private readonly Dictionary<string, Object> m_loadedAssets = new Dictionary<string, Object>();

        private AssetBundle(string fullPath)
        {
            m_fullPath = fullPath;
            name = Path.GetFileName(fullPath);
            m_assetPaths = File.ReadAllLines(fullPath).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        }

        public bool isStreamedSceneAssetBundle
        {
            // Unity sets this for bundles built from scenes; here it holds for a non-empty bundle
            // whose every listed path ends in .unity.
            get { return m_assetPaths.Length > 0 && m_assetPaths.All(path => path.EndsWith(".unity")); }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            if (s_loadedBundles.ContainsKey(fullPath))
            {
                Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            AssetBundle bundle = new AssetBundle(fullPath);
            s_loadedBundles.Add(fullPath, bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(path);
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return s_loadedBundles.Values.ToArray();
        }

        internal static bool AnyLoadedBundleHolds(string assetPath)
        {
            return s_loadedBundles.Values.Any(bundle => bundle.m_assetPaths.Contains(assetPath));
        }

        /// <summary>
        /// The same object each time while the bundle is loaded: a GameObject named after the file
        /// for a prefab, else a plain Object; null for a path the bundle doesn't list.
        /// </summary>
        public Object LoadAsset(string path)
        {
            // Only an exact listed path matches here; Unity's LoadAsset also finds an asset by its
            // short name.
            if (!m_assetPaths.Contains(path))
            {
                return null;
            }
            if (!m_loadedAssets.TryGetValue(path, out Object asset))
            {
                string fileName = Path.GetFileNameWithoutExtension(path);
                asset = path.EndsWith(".prefab") ? new GameObject(fileName) : new Object { name = fileName };
                m_loadedAssets.Add(path, asset);
            }
            return asset;
        }

        public AssetBundleRequest LoadAssetAsync(string path)
        {
            return new AssetBundleRequest(this, path);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loadedBundles.Remove(m_fullPath);
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_loadedAssets.Values)
                {
                    Destroy(asset);
                }
            }
            m_loadedAssets.Clear();
            Destroy(this);
        }

        public AssetBundleUnloadOperation UnloadAsync(bool unloadAllLoadedObjects)
        {
            return new AssetBundleUnloadOperation(this, unloadAllLoadedObjects);
        }
    }
}
