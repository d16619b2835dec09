/*
 * Per-bundle state machine: a struct in AssetBundleLoader.m_bundleLoaders reached by ref. Load,
 * LoadAsync, Unload and UnloadAsync set m_shouldBeLoaded and tick toward it. Synchronous ticks
 * force pending operations to finish, while async ticks start LoadFromFileAsync or UnloadAsync.
 * Asset loaders subscribe by index to hear when the bundle arrives, and InvokeCallbacks notifies
 * each one once through OnBundleLoadCompleted. The reference count is kept here but only read by
 * asset loaders, which decide when to unload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets {
    internal struct BundleLoader {
        private const string c_LogHeader = "BundleLoader -";
        private static bool s_tickOnAsyncOperationComplete = true;
        /// <summary>
        /// Keys both load and unload operations and is shared by all bundle loaders.
        /// </summary>
        private static Dictionary<AsyncOperation, int> s_operationToLoaderIndex = new Dictionary<AsyncOperation, int>();

        public readonly string m_bundleName;
        public readonly string m_bundlePath;

        /// <summary>
        /// Filled by SetDependencies with this bundle's own index plus its dependencies' indices.
        /// </summary>
        private int[] m_bundleLoaderIndicesOfThisAndDependencies;

        private ReferenceCounter m_referenceCounter;
        private AssetBundle m_bundle;
        private AssetBundleCreateRequestWrapper m_asyncLoadRequest;
        /// <summary>
        /// Non-null while an async unload runs. m_bundle is cleared when the unload starts.
        /// </summary>
        private AssetBundleUnloadOperation m_asyncUnloadOperation;
        private bool m_shouldBeLoaded;
        /// <summary>
        /// Asset loader indices waiting for a result. Subscribe keeps each index only once.
        /// </summary>
        private List<int> m_assetLoaderIndicesToNotifyWhenLoaded;

        public BundleLoader(string bundleName, string bundlePath) {
            m_bundleName = bundleName;
            m_bundlePath = bundlePath;

            m_bundleLoaderIndicesOfThisAndDependencies = null;

            m_referenceCounter = new ReferenceCounter();
            m_bundle = null;
            m_asyncLoadRequest = null;
            m_asyncUnloadOperation = null;
            m_shouldBeLoaded = false;
            m_assetLoaderIndicesToNotifyWhenLoaded = new List<int>(1);
        }

        public void SetDependencies(string[] dependencies) {
            // One extra slot holds the bundle itself, so dependencies ["a", "b"] give three
            // indices.
            m_bundleLoaderIndicesOfThisAndDependencies =  new int[dependencies.Length + 1];
            for (int i = 0; i < dependencies.Length; i++) {
                m_bundleLoaderIndicesOfThisAndDependencies[i] = AssetBundleLoader.Instance.m_bundleNameToLoaderIndex[dependencies[i]];
            }
            m_bundleLoaderIndicesOfThisAndDependencies[m_bundleLoaderIndicesOfThisAndDependencies.Length - 1] = AssetBundleLoader.Instance.m_bundleNameToLoaderIndex[m_bundleName];

            // Sort ensures all bundles are loaded before dependent bundles that may contain these shared bundles.
            Array.Sort(m_bundleLoaderIndicesOfThisAndDependencies);
        }

        public LoadStatus LoadStatus {
            get {
                if (m_bundle != null && m_asyncUnloadOperation == null) {
                    return LoadStatus.Loaded;
                } else if (m_asyncLoadRequest != null || m_asyncUnloadOperation != null) {
                    if (m_shouldBeLoaded == false) {
                        return LoadStatus.Unloading;
                    } else {
                        // True when bundle is reloading/loading
                        return LoadStatus.Loading;
                    }
                }
                return LoadStatus.NotLoaded;
            }
        }
        public AssetBundle Bundle {
            get {
                if (m_asyncUnloadOperation != null) {
                    // Block unload calls from occurring between unload completion and callbacks.
                    return null;
                } else {
                    return m_bundle;
                }
            }
        }
        public uint ReferenceCount {
            get {
                return m_referenceCounter.Value;
            }
        }
        public int[] BundleLoaderIndices {
            get {
                return m_bundleLoaderIndicesOfThisAndDependencies;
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
        public void AbortLoad() { 
            m_shouldBeLoaded = false;

            InvokeCallbacks(LoadResult.Aborted);
            // async bundle loading must be completely rolled back.
            if (m_asyncUnloadOperation != null) {
                s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                m_asyncUnloadOperation.WaitForCompletion();

                s_tickOnAsyncOperationComplete = true;
            }
            else if (m_asyncLoadRequest != null) {
                s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                // The forced completion runs the handler, which sets the bundle and clears the
                // request.
                m_asyncLoadRequest.WaitForCompletion();

                s_tickOnAsyncOperationComplete = true;
                if (m_bundle != null)
                {
                    // Unload(true) also destroys the objects loaded from the bundle.
                    m_bundle.Unload(true);
                    m_bundle = null;
                }
            }
        }
        public void UnloadAsync() {
            m_shouldBeLoaded = false;
            TickAsync();
        }

        public void Subscribe(int index) {
            if (!m_assetLoaderIndicesToNotifyWhenLoaded.Contains(index)) {
                m_assetLoaderIndicesToNotifyWhenLoaded.Add(index);
            }
        }
        public void Unsubscribe(int index) {
            m_assetLoaderIndicesToNotifyWhenLoaded.Remove(index);
        }
        public void HoldReference() {
            m_referenceCounter.Increment();
        }
        public void Release() {
            m_referenceCounter.Decrement();
        }

        private void Tick() {
            if (m_shouldBeLoaded) {
                // Wait for reload in progress to finish if currently reloading.
                if (m_asyncUnloadOperation != null) {

                    s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                    // After the forced unload, control falls through to LoadFromFile below and the
                    // bundle reloads synchronously.
                    m_asyncUnloadOperation.WaitForCompletion();

                    s_tickOnAsyncOperationComplete = true;
                } else {
                    if (m_bundle != null) {
                        // Already loaded.
                        return;
                    } else {
                        if (m_asyncLoadRequest != null) {
                            // Let async operation finish within this frame (might block)
                            s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                            // Forcing completion runs OnLoadAsyncCompleted, which sets m_bundle
                            // from the request.
                            m_asyncLoadRequest.WaitForCompletion();

                            s_tickOnAsyncOperationComplete = true;
                            InvokeCallbacks(LoadResult.Succeeded);
                            return;
                        }
                    }
                }
                // Reached when nothing was loaded or right after a pending unload; subscribers
                // then learn the result.
                m_bundle = AssetBundle.LoadFromFile(m_bundlePath);
                InvokeCallbacks(m_bundle != null ? LoadResult.Succeeded : LoadResult.Failed);
            } else {
                // Wait for unload in progress to finish if currently reloading.
                if (m_asyncUnloadOperation != null) {
                    s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                    m_asyncUnloadOperation.WaitForCompletion();

                    s_tickOnAsyncOperationComplete = true;
                    return;
                } else if (m_asyncLoadRequest != null) {
                    // Let async operation finish within this frame (might block)
                    s_tickOnAsyncOperationComplete = false; // A bit hacky, but do not want to call completion event if aborting
                    m_asyncLoadRequest.WaitForCompletion();

                    s_tickOnAsyncOperationComplete = true;
                }
                if (m_bundle == null) {
                    return;
                }

                m_bundle.Unload(true);
                m_bundle = null;
                InvokeCallbacks(LoadResult.Aborted);
            }
        }
        private void TickAsync() {
            if (m_shouldBeLoaded) {
                if (m_asyncUnloadOperation != null){
                    // Wait for unload to finish first
                    return;
                } else {
                    // Late subscribers are notified immediately when the bundle is already
                    // present.
                    if (m_bundle != null) {
                        // Finish all callbacks.
                        InvokeCallbacks(LoadResult.Succeeded);
                        return;
                    } else {
                        if (m_asyncLoadRequest != null) {
                            // Already loading
                            return;
                        }
                    }
                }
                AssetBundleCreateRequest loadOperation = AssetBundle.LoadFromFileAsync(m_bundlePath);
                // The map entry lets the static handler find this slot; the handler may run at
                // once if the request already finished.
                s_operationToLoaderIndex.Add(loadOperation, AssetBundleLoader.Instance.m_bundleNameToLoaderIndex[m_bundleName]);
                m_asyncLoadRequest = new AssetBundleCreateRequestWrapper(loadOperation);
                
                m_asyncLoadRequest.SetCompletedHandler(OnLoadAsyncCompleted);
            }
            else {
                if (m_asyncUnloadOperation != null) {
                    // Already unloading
                    return;
                }
                if (m_asyncLoadRequest != null) {
                    // Already loading
                    return;
                }
                if (m_bundle == null) {
                    // No bundle to unload
                    return;
                }
                // Subscribers still waiting hear Aborted before the unload starts.
                InvokeCallbacks(LoadResult.Aborted);

                m_asyncUnloadOperation = m_bundle.UnloadAsync(true);
                // m_bundle is cleared immediately, and the pending unload keeps the status at
                // Unloading until completion.
                m_bundle = null;
                s_operationToLoaderIndex.Add(m_asyncUnloadOperation, AssetBundleLoader.Instance.m_bundleNameToLoaderIndex[m_bundleName]);
                // The unload uses the raw completed event rather than a wrapper.
                m_asyncUnloadOperation.completed += OnUnloadAsyncCompleted;
            }
        }

        private static void OnLoadAsyncCompleted(AsyncOperation loadOperation) {
            int index = s_operationToLoaderIndex[loadOperation];
            s_operationToLoaderIndex.Remove(loadOperation);

            AssetBundleLoader.Instance.m_bundleLoaders[index].OnLoadAsyncCompleted();
        }

        private void OnLoadAsyncCompleted() {
            m_bundle = m_asyncLoadRequest.AssetBundle;
            m_asyncLoadRequest = null;

            if (m_shouldBeLoaded) {
                InvokeCallbacks(m_bundle != null ? LoadResult.Succeeded : LoadResult.Failed);
            } else {
                // A bundle no longer wanted by the time it arrives starts its async unload here,
                // unless a synchronous tick is forcing completion.
                if (s_tickOnAsyncOperationComplete) { 
                    TickAsync();
                }
            }
        }
        private static void OnUnloadAsyncCompleted(AsyncOperation unloadOperation) {
            int index = s_operationToLoaderIndex[unloadOperation];
            s_operationToLoaderIndex.Remove(unloadOperation);

            AssetBundleLoader.Instance.m_bundleLoaders[index].OnUnloadAsyncCompleted();
        }

        private void OnUnloadAsyncCompleted() {
            m_asyncUnloadOperation = null;
            m_bundle = null;

            // A load requested during the unload starts here, once the unload has finished.
            if (s_tickOnAsyncOperationComplete && m_shouldBeLoaded) {
                TickAsync();
            }
        }

        private void InvokeCallbacks(LoadResult result) {
            // Must clear before invoking, as the callbacks will resubscribe.
            int[] callbacksCopy = m_assetLoaderIndicesToNotifyWhenLoaded.ToArray();
            m_assetLoaderIndicesToNotifyWhenLoaded.Clear();

            for (int i = 0; i < callbacksCopy.Length; i++) {
                AssetBundleLoader.Instance.m_assetLoaders[callbacksCopy[i]].OnBundleLoadCompleted(ref this, result);
            }
        }

    }
}
