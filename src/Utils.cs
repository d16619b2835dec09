/*
 * Instantiate overloads that mirror GameObject.Instantiate for soft references. Each loads the
 * prefab synchronously; on failure it logs, calls Release on the reference and returns null. On
 * success the clone receives the reference through TransferReference, so the prefab stays loaded
 * until the clone's reference holder is destroyed.
 */
using UnityEngine;

namespace SoftReferenceableAssets
{
    public static class Utils
    {
        public static GameObject Instantiate(SoftReference<GameObject> original, Vector3 position, Quaternion rotation, Transform parent)
        {
            LoadResult result = original.Load();
            if(result != LoadResult.Succeeded)
            {
                Debug.LogError(string.Format("Failed to load {0}: {1}", original, result));
                original.Release();
                return null;
            }
            var instance = GameObject.Instantiate(original.Asset, position, rotation, parent);
            // The clone's holder takes its own reference before the caller's is released, so the
            // count never drops to zero in between.
            instance.TransferReference(original);
            return instance;
        }

        public static GameObject Instantiate(SoftReference<GameObject> original, Vector3 position, Quaternion rotation)
        {
            LoadResult result = original.Load();
            if (result != LoadResult.Succeeded)
            {
                Debug.LogError(string.Format("Failed to load {0}: {1}", original, result));
                original.Release();
                return null;
            }
            var instance = GameObject.Instantiate(original.Asset, position, rotation);
            // Same transfer as the first overload.
            instance.TransferReference(original);
            return instance;
        }

        public static GameObject Instantiate(SoftReference<GameObject> original, Transform parent)
        {
            LoadResult result = original.Load();
            if (result != LoadResult.Succeeded)
            {
                Debug.LogError(string.Format("Failed to load {0}: {1}", original, result));
                original.Release();
                return null;
            }
            var instance = GameObject.Instantiate(original.Asset, parent);
            // Same transfer as the first overload.
            instance.TransferReference(original);
            return instance;
        }

        public static GameObject Instantiate(SoftReference<GameObject> original)
        {
            LoadResult result = original.Load();
            if (result != LoadResult.Succeeded)
            {
                Debug.LogError(string.Format("Failed to load {0}: {1}", original, result));
                original.Release();
                return null;
            }
            var instance = GameObject.Instantiate(original.Asset);
            // Same transfer as the first overload.
            instance.TransferReference(original);
            return instance;
        }
    }
}
