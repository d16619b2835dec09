using UnityEngine;

namespace SoftReferenceableAssets.SceneManagement
{
    /// <summary>
    /// Soft reference for scenes. It doesn't represent a loaded scene, only a reference. For loading and accessing loaded scenes, use SceneManagement.SceneManager.
    /// </summary>
    [System.Serializable]
    public struct SceneReference
    {
        [SerializeField]
        public AssetID m_assetID;

        /// <summary>
        /// Holds no load state or reference count, unlike SoftReference.
        /// </summary>
        public SceneReference(AssetID assetID)
        {
            m_assetID = assetID;
        }

        public override string ToString()
        {
            // Same output format as SoftReference.ToString. A valid ID makes this create the
            // loader.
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
