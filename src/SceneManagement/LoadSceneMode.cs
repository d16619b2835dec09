/*
 * Scene load modes, and the handle returned by asynchronous scene loads for polling progress and
 * holding activation.
 */
namespace SoftReferenceableAssets.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public interface ILoadSceneAsyncOperation
    {
        bool AllowSceneActivation { get; set; }

        bool IsLoadedButNotActivated { get; }

        bool IsDone { get; }

        float Progress { get; }
    }
}
