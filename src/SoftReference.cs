/*
 * A serializable, type-tagged handle to an asset by ID that forwards loading, reference counting
 * and state queries to the global runtime loader. It caches the fetched asset and its file name on
 * first access; because it is a struct, those caches live only in the copy that filled them, so
 * copies made earlier fetch again. Equality and hashing depend only on the asset ID, so two
 * references to the same asset compare equal whatever their cache state.
 */
using UnityEngine;

namespace SoftReferenceableAssets
{
    [System.Serializable]
    public struct SoftReference<T> : IReferenceCounted, System.IEquatable<SoftReference<T>> where T : UnityEngine.Object
    {
        [SerializeField]
        public AssetID m_assetID;
        /// <summary>
        /// Filled on first Asset access; Unity's overloaded null check means a destroyed asset also
        /// counts as null and is fetched again.
        /// </summary>
        private T m_loadedAsset;
        private string m_name;

        public T Asset
        {
            get
            {
                if(m_loadedAsset == null)
                {
                    m_loadedAsset = Runtime.Loader.Get<T>(m_assetID);
                }
                return m_loadedAsset;
            }
        }
        public bool IsValid
        {
            get 
            {
                // An invalid ID short-circuits here, so the loader is never asked about it.
                if(!m_assetID.IsValid)
                {
                    return false;
                }
                
                return Runtime.Loader.IsAvailable(m_assetID);
            }
        }
        public bool IsLoading
        {
            get
            {
                // Reports false for invalid or unavailable assets instead of querying the loader;
                // IsLoaded below does the same.
                if (!IsValid)
                {
                    return false;
                }

                return Runtime.Loader.IsLoading(m_assetID);
            }
        }
        public bool IsLoaded
        {
            get
            {
                if (!IsValid)
                {
                    return false;
                }

                return Runtime.Loader.IsLoaded(m_assetID);
            }
        }

        public string Name
        {
            get
            {
                // Unlike ToString, this looks up the path even when the ID is invalid.
                if(m_name == null)
                {
                    m_name = Shared.GetFileName(Runtime.GetAssetPath(m_assetID));
                }
                return m_name;
            }
        }


        public SoftReference(AssetID assetID)
        {
            m_assetID = assetID;
            m_loadedAsset = null;
            m_name = null;
        }

        public LoadResult Load()
        {
            return Runtime.Loader.Load(m_assetID);
        }

        public void LoadAsync()
        {
            Runtime.Loader.LoadAsync(m_assetID);
        }

        public delegate void LoadedCallback();
        public void LoadAsync(LoadedHandler onLoaded)
        {
            // The load starts before the callback is registered; if the asset is already loaded,
            // the loader invokes the callback at once.
            Runtime.Loader.LoadAsync(m_assetID);
            Runtime.Loader.CallbackWhenLoaded(m_assetID, onLoaded);
        }

        [System.Obsolete("This override is only maintained for compatibility. For best performance, use the override whose callback also contains an AssetID since it skips some indirection.")]
        public void LoadAsync(CompatibilityLoadedHandler onLoaded)
        {
            Runtime.Loader.LoadAsync(m_assetID);
            Runtime.CompatibilityCallbackWhenLoaded(m_assetID, onLoaded);
        }

        public void WaitForLoadToComplete()
        {
            Runtime.Loader.WaitForLoadToComplete(m_assetID);
        }

        /// <summary>
        /// Each call adjusts the loader's counter for this ID, not anything stored in the struct,
        /// so HoldReference and Release must be paired.
        /// </summary>
        public void HoldReference()
        {
            Runtime.Loader.IncrementReferenceCounter(m_assetID);
        }

        public void Release()
        {
            Runtime.Loader.Release(m_assetID);
        }

        public override bool Equals(object obj)
        {
            if(obj is SoftReference<T> other)
            {
                return Equals(other);
            }
            return false;
        }

        public bool Equals(SoftReference<T> other)
        {
            return m_assetID.Equals(other.m_assetID);
        }

        public override int GetHashCode()
        {
            return m_assetID.GetHashCode();
        }

        public static bool operator ==(SoftReference<T> left, SoftReference<T> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SoftReference<T> left, SoftReference<T> right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Invalid IDs skip the path lookup; a null name shows as [null] and an empty one as
            // [blank], followed by the ID in parentheses.
            string name = Shared.GetFileName(m_assetID.IsValid ? Runtime.GetAssetPath(m_assetID) : null, true);
            if (name == null)
            {
                name = "[null]";
            }
            else if (name.Length == 0)
            {
                name = "[blank]";
            }
            return string.Format("{0} ({1})", name, m_assetID);
        }
    }
}
