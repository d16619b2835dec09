/*
 * Two-stage scene load. The constructor asks the loader for an async load of the scene's bundles
 * and registers a callback. On success, the callback starts SceneManager.LoadSceneAsync with the
 * stored activation flag. Progress maps the bundle stage to the first quarter and Unity's scene
 * load to the rest. On completion m_loadedScenes is updated, and single mode releases the scenes
 * loaded before.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoftReferenceableAssets {
    public class LoadSceneAsyncOperation : SceneManagement.ILoadSceneAsyncOperation {
        private bool m_allowSceneActivation = true;

        private AssetID m_assetID;
        private SceneManagement.LoadSceneMode m_mode;
        private AsyncOperation m_loadOperation;

        public bool AllowSceneActivation {
            get {
                return m_allowSceneActivation;
            }
            set {
                m_allowSceneActivation = value;
                // Forwarded only once the Unity operation exists; before then the value is stored
                // and applied when the load starts.
                if (m_loadOperation != null) {
                    m_loadOperation.allowSceneActivation = m_allowSceneActivation;
                }
            }
        }

        public bool IsLoadedButNotActivated {
            get {
                // Unity holds progress at 0.9 while activation is disallowed, so exactly 0.9 marks
                // a scene that is loaded but not activated.
                return m_loadOperation != null && m_allowSceneActivation == false && m_loadOperation.progress == 0.9f;
            }
        }

        public bool IsDone {
            get {
                return m_loadOperation != null && m_loadOperation.isDone;
            }
        }


        /// <summary>
        /// A value between 0-1.0 with 1.0 being the scene is loaded and activated.
        /// </summary>
        public float Progress {
            get {
                if (m_loadOperation == null) {
                    // Bundle stage: for example, loader progress 0.5 gives 0.125.
                    return AssetBundleLoader.Instance.GetProgress(m_assetID) * 0.25f;
                }
                // Unity's progress is rescaled from 0..0.9 to fill the last three quarters, and its
                // final 1.0 is capped; for example 0.45 gives 0.25 + 0.5 * 0.75 = 0.625.
                return 0.25f + (System.Math.Min(m_loadOperation.progress / 0.9f, 1f) * 0.75f);
            }
        }

        internal LoadSceneAsyncOperation(AssetID assetID, SceneManagement.LoadSceneMode mode) {
            m_assetID = assetID;
            m_mode = mode;

            // Start loading the bundles of the scene.
            AssetBundleLoader.Instance.LoadAsync(assetID);
            // After loading finished, start loading scene
            AssetBundleLoader.Instance.CallbackWhenLoaded(assetID, OnSceneLoadedFromBundles);
        }
        private void OnSceneLoadedFromBundles(AssetID assetID, LoadResult result) {
            // A failed or aborted bundle load leaves m_loadOperation null, so IsDone stays false.
            if (result == LoadResult.Succeeded) {
                string path = AssetBundleLoader.Instance.GetScenePath(m_assetID);
                m_loadOperation = SceneManager.LoadSceneAsync(path, (UnityEngine.SceneManagement.LoadSceneMode)m_mode);
                m_loadOperation.allowSceneActivation = m_allowSceneActivation;
                m_loadOperation.completed += _ => OnSceneLoadCompleted();
            }
        }
        private void OnSceneLoadCompleted() {
            // Release previously loaded scenes.
            if (m_mode == SceneManagement.LoadSceneMode.Single) {
                for (int i = 0; i < AssetBundleLoader.Instance.m_loadedScenes.Count; i++) {
                    // Each earlier scene loses the reference taken when it was loaded.
                    Runtime.Loader.Release(AssetBundleLoader.Instance.m_loadedScenes[i]);
                }
                AssetBundleLoader.Instance.m_loadedScenes.Clear();
                AssetBundleLoader.Instance.m_loadedScenes.Add(m_assetID);
            } else if (m_mode == SceneManagement.LoadSceneMode.Additive) {
                AssetBundleLoader.Instance.m_loadedScenes.Add(m_assetID);
            }
        }
    } 
}
