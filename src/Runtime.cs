/*
 * Static entry point that creates the AssetBundleLoader lazily on first use of Loader, passing
 * settings gathered beforehand. MakeAllAssetsLoadable and AddManifest only take effect before that
 * point. It also adapts callbacks that take only a LoadResult onto the loader's per-asset
 * callback, combining all such callbacks for one asset into a single delegate invoked once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public delegate void CompatibilityLoadedHandler(LoadResult result);

    public static class Runtime
    {
        // To support OnLoaded callbacks with the compatibility callback signature as static delegates.
        private static Dictionary<AssetID, CompatibilityLoadedHandler> s_compatibilityCallbacks = new Dictionary<AssetID, CompatibilityLoadedHandler>();

        internal static IAssetLoader Loader
        {
            get
            {
                if (s_assetLoader != null)
                {
                    return s_assetLoader;
                }
                // The extra manifest list is copied and then dropped, since it can't affect the
                // loader after creation.
                s_assetLoader = new AssetBundleLoader(s_allAssetsLoadable, s_extraManifestsPaths != null ? s_extraManifestsPaths.ToArray() : null);
                s_extraManifestsPaths = null;
                return s_assetLoader;
            }
        }
        private static bool s_allAssetsLoadable = false;
        private static List<string> s_extraManifestsPaths = null;
        private static IAssetLoader s_assetLoader = null;

        public static void MakeAllAssetsLoadable()
        {
            if (s_assetLoader != null)
            {
                Debug.LogError("MakeAllAssetsLoadable() must be called before loading any assets via SoftRef!");
                return;
            }
            s_allAssetsLoadable = true;
        }

        public static void AddManifest(string manifestPath)
        {
            if (s_assetLoader != null)
            {
                Debug.LogError("AddManifest() must be called before loading any assets via SoftRef!");
                return;
            }

            if (s_extraManifestsPaths == null)
            {
                s_extraManifestsPaths = new List<string>();
            }
            s_extraManifestsPaths.Add(manifestPath);
        }

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID()
        {
            return Loader.GetAllAssetPathsMappedToAssetID();
        }

        public static string GetAssetPath(AssetID assetID)
        {
            return Loader.GetPath(assetID);
        }

        public static void CompatibilityCallbackWhenLoaded(AssetID assetID, CompatibilityLoadedHandler callback)
        {
            CompatibilityLoadedHandler cache = null;
            if(s_compatibilityCallbacks.TryGetValue(assetID, out CompatibilityLoadedHandler existingCallback))
            {
                // Callbacks already waiting for this ID are combined, so two calls before loading
                // give one delegate that runs both in order.
                cache += existingCallback;
            }
            cache += callback;
            s_compatibilityCallbacks[assetID] = cache;
            // OnLoaded is registered on every call, so the loader may invoke it more than once.
            // The first invocation removes the entry, and later ones find nothing and return.
            Loader.CallbackWhenLoaded(assetID, OnLoaded);
        }

        private static void OnLoaded(AssetID assetID, LoadResult result)
        {
            if(!s_compatibilityCallbacks.TryGetValue(assetID, out CompatibilityLoadedHandler callback))
            {
                return;
            }
            s_compatibilityCallbacks.Remove(assetID);

            callback.Invoke(result);
        }
    }
    /// <summary>
    /// Kinds of calls that AssetBundleLoader queues before its initialization completes.
    /// </summary>
    internal enum AsyncAssetOperationType
    {
        IncrementReferenceCounter = 0,
        LoadAsync = 1,
        Release = 2,
        AddCallback = 3
    }
}
