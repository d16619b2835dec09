using SoftReferenceableAssets.SceneManagement;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    /// <summary>
    /// Carries the asset ID so one static method can serve many assets without capturing state.
    /// Runtime.OnLoaded relies on this.
    /// </summary>
    public delegate void LoadedHandler(AssetID assetID, LoadResult result);

    public interface IAssetLoader
    {
        /// <summary>
        /// Increments the reference counter of the asset.
        /// </summary>
        void IncrementReferenceCounter(AssetID asset);

        /// <summary>
        /// Load an asset synchronously. If it's already loaded, did nothing. 
        /// Can cause main thread stalling, so try to pre-load assets beforehand.
        /// </summary>
        /// <seealso cref="LoadAsync"/>
        /// <param name="asset">ID of the asset to load.</param>
        LoadResult Load(AssetID asset);

        /// <summary>
        /// Use to unload an asset and load another asset in the same load operation.
        /// This is more efficient than unloading and then loading the other asset in different load operations.
        /// NOTE! If any of the assets is also referenced by other objects, the behaviour of this method may not be what you expect it to be since the unloaded asset might not actually be unloaded.
        /// NOTE! The load result will treat if the unload operation caused an error as an error, if the load operation causes an error then both will be treated as errors.
        /// </summary>
        LoadResult SwapLoad(AssetID assetIDToLoad, AssetID assetIDToUnload);

        /// <summary>
        /// Use to unload multiple assets and load an asset in the same load operation.
        /// NOTE! If any of the assets is also referenced by other objects, the behaviour of this method may not be what you expect it to be since the unloaded assets might not actually be unloaded.
        /// NOTE! The load result will treat if the unload operation caused an error as an error, if the load operation causes an error then both will be treated as errors.
        /// </summary>
        LoadResult SwapLoad(AssetID assetIDToLoad, AssetID[] assetIDsToUnload);

        /// <summary>
        /// Use to unload multiple assets and load an asset in the same load operation.
        /// NOTE! If any of the assets is also referenced by other objects, the behaviour of this method may not be what you expect it to be since the unloaded assets might not actually be unloaded
        /// NOTE! The load result will treat if the unload operation caused an error as an error, if the load operation causes an error then both will be treated as errors.
        /// </summary>
        LoadResult SwapLoad(AssetID[] assetsIDToLoad, AssetID[] assetIDsToUnload);

        /// <summary>
        /// Load the asset asynchronously in the background.
        /// </summary>
        /// <seealso cref="Load"/>
        /// <param name="asset">ID of the asset to load.</param>
        void LoadAsync(AssetID asset);

        /// <summary>
        /// Calls the callback when the asset is loaded. If the asset is already loaded then the callback will be invoked immediately.
        /// </summary>
        /// <param name="assetID">ID of the asset to load.</param>
        /// <param name="callback">The function to call when the asset is loaded.</param>
        void CallbackWhenLoaded(AssetID assetID, LoadedHandler callback);

        /// <summary>
        /// Prevents all further execution on the main thread until the asset is loaded.
        /// </summary>
        /// <seealso cref="Load"/>
        /// <param name="assetID">ID of the asset to load.</param>
        void WaitForLoadToComplete(AssetID assetID);


        /// <summary>
        /// Releases a reference to the asset so that it can be unloaded.
        /// </summary>
        /// <seealso cref="IncrementReferenceCounter"/>
        void Release(AssetID asset);

        /// <summary>
        /// Get a loaded asset as a specific type.
        /// </summary>
        /// <typeparam name="T">The type the asset should be.</typeparam>
        /// <param name="assetID">ID of the asset to get.</param>
        /// <returns>The asset as type T if it's loaded.</returns>
        T Get<T>(AssetID assetID) where T : UnityEngine.Object;

        /// <summary>
        /// Checks if the asset has been built and is part of a bundle.
        /// </summary>
        bool IsAvailable(AssetID assetID);

        /// <summary>
        /// Checks if the asset is currently being loaded.
        /// </summary>
        bool IsLoading(AssetID assetID);

        /// <summary>
        /// Checks if the asset has been fully loaded.
        /// </summary>
        bool IsLoaded(AssetID assetID);

        /// <summary>
        /// Runtime.GetAssetPath and the reference types' Name and ToString go through this.
        /// Shared.GetFileName passes a null result through as null.
        /// </summary>
        string GetPath(AssetID assetID);

        #region SceneManagement

        /// <summary>
        /// The string overloads are reached only through SceneManager's obsolete name-based
        /// methods.
        /// </summary>
        void LoadScene(AssetID assetID, LoadSceneMode mode);
        void LoadScene(string sceneName, LoadSceneMode mode);

        ILoadSceneAsyncOperation LoadSceneAsync(AssetID assetID, LoadSceneMode mode);
        ILoadSceneAsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode);

        #endregion

        /// <summary>
        /// Exposed publicly as Runtime.GetAllAssetPathsInBundleMappedToAssetID.
        /// </summary>
        Dictionary<string, AssetID> GetAllAssetPathsMappedToAssetID();
    }

    /// <summary>
    /// ReferenceHolder calls HoldReference on hold and Release on release, logging an error when
    /// releasing something it doesn't hold.
    /// </summary>
    public interface IReferenceHolder
    {
        void HoldReferenceTo(IReferenceCounted reference);
        void ReleaseReferenceTo(IReferenceCounted reference);
    }

    /// <summary>
    /// Every HoldReference call is expected to be paired with one Release, so the underlying asset
    /// can be unloaded once nothing holds it.
    /// </summary>
    public interface IReferenceCounted
    {
        void HoldReference();
        void Release();
    }
}
