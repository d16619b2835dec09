/*
 * Static entry points for scene loading that forward every call to the runtime loader, either by
 * soft scene reference or by scene name. Mode defaults to Single, replacing the current scenes
 * unless Additive is passed.
 */
using SoftReferenceableAssets.SceneManagement;

namespace SoftReferenceableAssets.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(SceneReference sceneReference, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Only the reference's asset ID is passed on, since the reference holds no loaded
            // scene itself.
            Runtime.Loader.LoadScene(sceneReference.m_assetID, mode);
        }

        [System.Obsolete("Loading by scene name is no longer supported. Please load scenes by scene reference instead.")]
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Runtime.Loader.LoadScene(sceneName, mode);
        }

        public static ILoadSceneAsyncOperation LoadSceneAsync(SceneReference sceneReference, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Returns the loader's operation so callers can poll IsDone or Progress, or set
            // AllowSceneActivation to false to keep the loaded scene inactive.
            return Runtime.Loader.LoadSceneAsync(sceneReference.m_assetID, mode);
        }

        [System.Obsolete("Loading by scene name is no longer supported. Please load scenes by scene reference instead.")]
        public static ILoadSceneAsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return Runtime.Loader.LoadSceneAsync(sceneName, mode);
        }
    }
}
