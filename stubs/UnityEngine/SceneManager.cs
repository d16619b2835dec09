// Stand-in for the Unity engine, which does not run here: scenes, loaded only from a loaded bundle
// that lists their path.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string path { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly List<Scene> s_loadedScenes = new List<Scene>();

        public static int sceneCount
        {
            get { return s_loadedScenes.Count; }
        }

        public static Scene GetSceneAt(int index)
        {
            return s_loadedScenes[index];
        }

        /// <summary>
        /// The scene is active when this returns, whereas Unity finishes LoadScene in the next
        /// frame.
        /// </summary>
        public static void LoadScene(string scenePath, LoadSceneMode mode)
        {
            if (CanLoad(scenePath))
            {
                Activate(scenePath, mode);
            }
        }

        public static AsyncOperation LoadSceneAsync(string scenePath, LoadSceneMode mode)
        {
            return CanLoad(scenePath) ? new SceneLoadOperation(scenePath, mode) : null;
        }

        private static bool CanLoad(string scenePath)
        {
            if (AssetBundle.AnyLoadedBundleHolds(scenePath))
            {
                return true;
            }
            Debug.LogError($"Scene '{scenePath}' couldn't be loaded because it is not in any loaded asset bundle.");
            return false;
        }

        internal static void Activate(string scenePath, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                s_loadedScenes.Clear();
            }
            s_loadedScenes.Add(new Scene { path = scenePath });
        }

        /// <summary>
        /// Moves its progress over frames and holds at exactly 0.9 while activation is not allowed.
        /// </summary>
        private class SceneLoadOperation : AsyncOperation
        {
            private readonly string m_scenePath;
            private readonly LoadSceneMode m_mode;

            public SceneLoadOperation(string scenePath, LoadSceneMode mode)
            {
                m_scenePath = scenePath;
                m_mode = mode;
            }

            internal override bool Step()
            {
                if (progress < 0.9f)
                {
                    // A fixed 0.3 a frame, so a load takes four frames even with activation
                    // allowed: 0.3, 0.6, 0.9, then completion; Unity's progress follows the real
                    // load.
                    progress = Math.Min(progress + 0.3f, 0.9f);
                    return false;
                }
                if (!allowSceneActivation)
                {
                    return false;
                }
                Complete();
                return true;
            }

            protected override void Execute()
            {
                Activate(m_scenePath, m_mode);
            }
        }
    }
}
