/*
 * Defines the public outcome of a load request and the internal per-asset loading states.
 */
namespace SoftReferenceableAssets
{
    public enum LoadResult
    {
        Succeeded,
        Failed,
        Aborted
    }

    internal enum LoadStatus
    {
        NotLoaded,
        Loading,
        Loaded,
        Unloading,
        FailedToLoad
    }
}
