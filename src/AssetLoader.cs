/*
 * Per-asset state machine: a struct stored in AssetBundleLoader.m_assetLoaders and changed through
 * refs. Load, LoadAsync, Unload and UnloadAsync only set m_shouldBeLoaded, then run Tick or
 * TickAsync to step from the current asset, request and bundle state toward that target. On the
 * first hold and the last release, the reference change is forwarded to every bundle in the
 * asset's bundle list. Async loads subscribe to bundle loaders, count down in
 * OnBundleLoadCompleted, then load the asset. Completion returns through a static map from
 * operation to loader index, because a delegate bound to a struct method would act on a boxed
 * copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets {

    internal struct AssetLoader : IReferenceCounted {
        private const string c_LogHeader = "AssetLoader -";
        /// <summary>
        /// Cleared while a pending request is forced to finish, so the completion handler doesn't
        /// start another tick in the middle.
        /// </summary>
        private static bool s_tickOnAsyncOperationComplete = true;
        /// <summary>
        /// Shared by all asset loaders. Each entry is removed when its completion event fires.
        /// </summary>
        private static Dictionary<AsyncOperation, int> s_operationToLoaderIndex = new Dictionary<AsyncOperation, int>();
        public readonly AssetID m_assetID;
        private readonly int m_bundleLoaderIndex;
        public readonly string m_assetPathInBundle;
        private readonly bool m_isScene;

        private ReferenceCounter m_referenceCounter;
        private UnityEngine.Object m_asset;
        private AssetBundleRequestWrapper m_assetLoadOperation;
        /// <summary>
        /// Count of bundles still awaited. A failure sets it to -1 so that it never reaches zero.
        /// </summary>
        private int m_bundlesToLoad;
        /// <summary>
        /// Size of the bundle list when the last async load started, used for progress.
        /// </summary>
        private int m_totalBundles;
        private bool m_shouldBeLoaded;
        private List<LoadedHandler> m_loadedCallbacks;

        public AssetLoader(AssetID assetID, AssetLocation location) {
            m_assetID = assetID;
            m_assetPathInBundle = location.m_path;
            m_isScene = m_assetPathInBundle.EndsWith(".unity");

            m_bundleLoaderIndex = AssetBundleLoader.Instance.m_bundleNameToLoaderIndex[location.m_bundleName];

            m_referenceCounter = new ReferenceCounter();
            m_asset = null;
            m_assetLoadOperation = null;
            m_bundlesToLoad = 0;
            m_totalBundles = 0;
            m_shouldBeLoaded = false;
            m_loadedCallbacks = new List<LoadedHandler>(1);
        }

        public LoadStatus LoadStatus {
            get {
                // A scene has no asset object, so its status depends only on whether it is wanted
                // and no bundles are still awaited.
                if (m_isScene) {
                    // Load Status of scene is loaded only when all bundles are loaded.
                    if (m_shouldBeLoaded) {
                        if (m_bundlesToLoad <= 0) {
                            return LoadStatus.Loaded;
                        } else {
                            return LoadStatus.Loading;
                        }
                    }
                } else {
                    // Load status of asset is loaded only when the asset is loaded, which only occurs when all bundles are loaded.
                    if (m_asset != null) {
                        return LoadStatus.Loaded;
                    } if (m_bundlesToLoad > 0 || m_assetLoadOperation != null) {
                        if (m_shouldBeLoaded == false) {
                            return LoadStatus.Unloading;
                        } else {
                            return LoadStatus.Loading;
                        }
                    }
                }
                return LoadStatus.NotLoaded;
            }
        }
        public UnityEngine.Object Asset {
            get {
                return m_asset;
            }
        }
        // Only meaningful if this loader is for a scene, value is used by SceneManager.LoadSceneAsync()
        public string ScenePath {
            get {
                return m_assetPathInBundle;
            }
        }
        public uint ReferenceCount {
            get {
                return m_referenceCounter.Value;
            }
        }
        public float Progress {
            get {
                if (m_shouldBeLoaded == false) {
                    return 0f;
                }

                if (m_isScene) {
                    if (m_totalBundles != 0) {
                        // For example, one of four bundles still pending gives (4 - 1) / 4 = 0.75.
                        return (float)(m_totalBundles - m_bundlesToLoad) / m_totalBundles;
                    } else {
                        return 0;
                    }
                } 
                if (m_asset != null) {
                    return 1.0f;
                }
                if (m_bundlesToLoad > 0) {
                    // Bundles fill 0 to 0.8 and the asset request fills the last 0.2. For example,
                    // 1 of 2 bundles done gives 0.4, and a request at 0.5 gives 0.9.
                    float bundleLoadProportion = 0.8f;
                    if (m_totalBundles != 0) {
                        return (m_totalBundles - m_bundlesToLoad) / (float)m_totalBundles * bundleLoadProportion;
                    } else {
                        return 0;
                    }
                }
                if (m_assetLoadOperation != null) {
                    return m_assetLoadOperation.Progress * 0.2f + 0.8f;
                }
                return 0f;
            }
        }
        public void Load() {
            m_shouldBeLoaded = true;

            Tick();
        }
        public void LoadAsync() {
            m_shouldBeLoaded = true;

            TickAsync();
        }
        public void Unload() {
            m_shouldBeLoaded = false;

            Tick();
        }
        public void UnloadAsync() {
            m_shouldBeLoaded = false;

            TickAsync();
        }
        public void AbortLoad() {
            m_shouldBeLoaded = false;

            // Waiting callbacks hear Aborted before any state is cleared.
            InvokeCallbacks(LoadResult.Aborted);

            // Stop any loading operations.
            if (m_assetLoadOperation != null) {
                s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                // The forced completion runs the handler, which clears the request and, as the
                // load is no longer wanted, reports no success.
                m_assetLoadOperation.WaitForCompletion();

                s_tickOnAsyncOperationComplete = true;
            }
            m_asset = null;
            m_bundlesToLoad = 0;

            // Unsubscribe this assetLoader from all bundleLoaders.
            int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
            for (int bundleIndex = 0; bundleIndex < bundleLoaderIndices.Length; bundleIndex++) {
                // Rather than abort, process as normal so bundle can continue to load.
                AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[bundleIndex]].Unsubscribe(AssetBundleLoader.Instance.m_assetIDToLoaderIndex[m_assetID]);
            }
        }
        public void AddLoadedCallback(LoadedHandler callback) {
            // A callback added when the asset is already loaded runs at once with Succeeded.
            // Otherwise it waits for the next InvokeCallbacks.
            if (LoadStatus == LoadStatus.Loaded) {
                // If already loaded, just invoke now.
                if (callback != null) {
                    callback.Invoke(m_assetID, LoadResult.Succeeded);
                }
            } else {
                m_loadedCallbacks.Add(callback);
            }
        }
        public void HoldReference() {
            m_referenceCounter.Increment();

            // Holding the reference of this bundle should mean that the bundles/assets it requires are loaded as well.
            if (m_referenceCounter.Value == 1u) {
                int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
                for (int bundleIndex = 0; bundleIndex < bundleLoaderIndices.Length; bundleIndex++) {
                    AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[bundleIndex]].HoldReference();
                }
            }
        }
        public void Release() {
            m_referenceCounter.Decrement();

            // Likewise releasing the reference of this bundle should release the other bundles/assets it requires.
            if (m_referenceCounter.Value <= 0u) {
                int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
                for (int bundleIndex = 0; bundleIndex < bundleLoaderIndices.Length; bundleIndex++) {
                    AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[bundleIndex]].Release();
                }
            }
        }

        internal void OnBundleLoadCompleted(ref BundleLoader bundleLoader, LoadResult result) {
            // A failed bundle fails the asset load and sets the counter to -1, so the decrement
            // below leaves it negative and the other bundles' notices start no asset load.
            if (result != LoadResult.Succeeded) {
                m_bundlesToLoad = -1;
                InvokeCallbacks(result);
            }
            
            // Example: with three bundles awaited, the notices bring the count to 2, 1 and then 0,
            // and only the third starts the asset load.
            m_bundlesToLoad -= 1;

            if (m_bundlesToLoad != 0) {
                // More bundles need to be loaded before asset is loaded, or one failed.
                return;
            }

            // If an unload was requested in the meantime, the asset load is skipped.
            if (m_shouldBeLoaded) {
                LoadAssetFromBundleAsync();
            }
        }

        private void LoadAssetFromBundleAsync() {
            AssetBundle bundle = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].Bundle;
            // A streamed scene bundle holds no loadable asset, so a scene reports success as soon
            // as its bundles are in.
            if (bundle.isStreamedSceneAssetBundle == false) {
                AssetBundleRequest loadOperation = bundle.LoadAssetAsync(m_assetPathInBundle);
                m_assetLoadOperation = new AssetBundleRequestWrapper(loadOperation);
                // The map entry lets the static handler find this loader's array slot.
                s_operationToLoaderIndex.Add(loadOperation, AssetBundleLoader.Instance.m_assetIDToLoaderIndex[m_assetID]);
                // If the request has already finished, SetCompletedHandler invokes the handler
                // immediately.
                m_assetLoadOperation.SetCompletedHandler(OnAssetLoadCompletedEvent);
            } else {
                InvokeCallbacks(LoadResult.Succeeded);
            }
        }
        private static void OnAssetLoadCompletedEvent(AsyncOperation loadOperation) {
            int index = s_operationToLoaderIndex[loadOperation];
            // The entry is removed before dispatch, so each operation notifies only once.
            s_operationToLoaderIndex.Remove(loadOperation);

            // Dispatch goes through the array slot so the stored struct is the one updated.
            AssetBundleLoader.Instance.m_assetLoaders[index].OnAssetLoadCompleted();
        }
        private void OnAssetLoadCompleted() {
            // A load that finds nothing leaves m_asset null, which is reported as Failed below.
            m_asset = m_assetLoadOperation.Asset;
            m_assetLoadOperation = null;

            if (m_shouldBeLoaded) {
                InvokeCallbacks(m_asset != null ? LoadResult.Succeeded : LoadResult.Failed);
            } else {
                // An unwanted result is unloaded by the follow-up tick. That tick is skipped while
                // a synchronous Tick forces completion, since the Tick finishes the work itself.
                if (s_tickOnAsyncOperationComplete) {
                    TickAsync();
                }
            }
        }

        private void InvokeCallbacks(LoadResult result) {
            // Copying and clearing first means callbacks that register new callbacks don't run in
            // this pass or disturb the loop.
            LoadedHandler[] callbacksCopy = m_loadedCallbacks.ToArray();
            m_loadedCallbacks.Clear();

            for (int i = 0; i < callbacksCopy.Length; i++) {
                callbacksCopy[i].Invoke(m_assetID, result);
            }
        }

        private void Tick() {
            if (m_shouldBeLoaded) {
                if (m_asset == null) {
                    // Wait for reload in progress to finish if currently reloading.
                    if (m_assetLoadOperation != null) {
                        s_tickOnAsyncOperationComplete = false;
                        // Forcing completion runs OnAssetLoadCompleted, which sets m_asset from
                        // the request.
                        m_assetLoadOperation.WaitForCompletion();

                        s_tickOnAsyncOperationComplete = true;
                    } else {
                        // Load all required bundles immediately.
                        int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
                        for (int i = 0; i < bundleLoaderIndices.Length; i++) {
                            // Each bundle's Load returns early when that bundle is already loaded.
                            AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[i]].Load();
                        }

                        // Load the actual asset
                        AssetBundle bundle = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].Bundle;
                        // A missing bundle leaves m_asset null, so the status below is not Loaded
                        // and callbacks get Failed.
                        if (bundle != null && bundle.isStreamedSceneAssetBundle == false) {
                            m_asset = bundle.LoadAsset(m_assetPathInBundle);
                        }
                    }
                }

                // LoadStatus property will now reflect whether it is loaded.
                InvokeCallbacks(LoadStatus == LoadStatus.Loaded ? LoadResult.Succeeded : LoadResult.Failed);
            } else {
                // Synchronous unload: waiting callbacks get Aborted first, then the state is
                // cleared.
                InvokeCallbacks(LoadResult.Aborted);

                // Stop any loading operations.
                if (m_assetLoadOperation != null) {
                    s_tickOnAsyncOperationComplete = false;
                    m_assetLoadOperation.WaitForCompletion();

                    s_tickOnAsyncOperationComplete = true;
                }
                m_asset = null;
                m_bundlesToLoad = 0;

                int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
                for (int i = 0; i < bundleLoaderIndices.Length; i++) {
                    ref BundleLoader bundleLoader = ref AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[i]];
                    bundleLoader.Unsubscribe(AssetBundleLoader.Instance.m_assetIDToLoaderIndex[m_assetID]);

                    // Only bundles that no holder references any more are unloaded now. This
                    // asset's own references were already dropped by Release when its count
                    // reached zero.
                    if (bundleLoader.ReferenceCount <= 0u) {
                        bundleLoader.Unload();
                    }
                }
            }
        }
        private void TickAsync() {
            if (m_shouldBeLoaded) {
                if (m_asset == null) {
                    if (m_assetLoadOperation != null) {
                        // A request in flight ends in OnAssetLoadCompleted, which handles the
                        // result.
                        return;
                    }
                    // A positive count means bundles are still arriving, so nothing new starts.
                    // Zero, or -1 after a failure, starts a fresh load.
                    if (m_bundlesToLoad <= 0) {
                        // Reset to start new load
                        m_bundlesToLoad = 0;

                        bool allBundlesLoaded = true;
                        int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
                        m_totalBundles = bundleLoaderIndices.Length;
                        for (int i = 0; i < bundleLoaderIndices.Length; i++) {
                            ref BundleLoader bundleLoader = ref AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[i]];
                            // Only bundles not yet loaded are counted and subscribed. For example,
                            // two of three ready gives m_bundlesToLoad = 1 with m_totalBundles =
                            // 3, so progress starts at 2/3 * 0.8.
                            if (bundleLoader.LoadStatus != LoadStatus.Loaded) {
                                allBundlesLoaded = false;

                                m_bundlesToLoad += 1;

                                bundleLoader.LoadAsync();
                                // Subscribing even when the bundle was already loading makes sure
                                // this asset hears the result.
                                AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[i]].Subscribe(AssetBundleLoader.Instance.m_assetIDToLoaderIndex[m_assetID]);

                            }
                        }
                        if (allBundlesLoaded) {
                            // No need to wait as all bundles ready.
                            LoadAssetFromBundleAsync();
                            return;
                        }
                    }
                } else {
                    // Already loaded
                    InvokeCallbacks(LoadResult.Succeeded);
                }
            } else {
                InvokeCallbacks(LoadResult.Aborted);

                // An in-flight request is left to finish, and OnAssetLoadCompleted then calls
                // TickAsync again to complete the unload.
                if (m_assetLoadOperation != null) {
                    return;
                }
                m_asset = null;
                m_bundlesToLoad = 0;
                int[] bundleLoaderIndices = AssetBundleLoader.Instance.m_bundleLoaders[m_bundleLoaderIndex].BundleLoaderIndices;
                for (int i = 0; i < bundleLoaderIndices.Length; i++) {
                    ref BundleLoader bundleLoader = ref AssetBundleLoader.Instance.m_bundleLoaders[bundleLoaderIndices[i]];
                    bundleLoader.Unsubscribe(AssetBundleLoader.Instance.m_assetIDToLoaderIndex[m_assetID]);

                    if (bundleLoader.ReferenceCount <= 0u) {
                        // Only bundles with no references left start unloading.
                        bundleLoader.UnloadAsync();
                    }
                }
            }
        }
    }
}
