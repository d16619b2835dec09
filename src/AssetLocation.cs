/*
 * Pair naming the bundle that holds an asset and the asset's path inside it. The default value has
 * both strings null and is invalid.
 */
namespace SoftReferenceableAssets
{
    public struct AssetLocation
    {
        public string m_bundleName;
        public string m_path;

        public AssetLocation(string bundleName, string path)
        {
            m_bundleName = bundleName;
            m_path = path;
        }

        public bool IsValid()
        {
            return m_bundleName != null && m_path != null;
        }
    }
}
