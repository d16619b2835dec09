namespace SoftReferenceableAssets
{
}
