/*
 * Selects between binary and text serialization formats.
 */
namespace SoftReferenceableAssets
{
    public enum SerializationFormat
    {
        Binary,
        Text
    }
}
