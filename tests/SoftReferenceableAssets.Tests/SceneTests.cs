/*
 * Tests the library's SceneManager against the engine's list of loaded scenes and against the set
 * of loaded scene bundles. The two using aliases keep the engine's scene manager, which only
 * reports loaded scenes, apart from the library one that the tests drive. Single loads replace
 * earlier scenes and release their bundles, additive loads keep them, and async loads wait until
 * activation is allowed. The static SceneReferences are shared by both tests, and each test ends
 * with frames run so the next one starts after pending releases.
 */
using System.Collections.Generic;
using SoftReferenceableAssets.SceneManagement;
using UnityEngine;
using Xunit;
using static SoftReferenceableAssets.Tests.RuntimeFixture;
using EngineScenes = UnityEngine.SceneManagement.SceneManager;
using SceneManager = SoftReferenceableAssets.SceneManagement.SceneManager;

namespace SoftReferenceableAssets.Tests
{
    [Collection("Runtime")]
    public class SceneTests
    {
        private static readonly SceneReference s_level1 = new SceneReference(Id("Level1.unity"));
        private static readonly SceneReference s_level2 = new SceneReference(Id("Level2.unity"));

        /// <summary>
        /// Gives paths in the engine's scene order, so the Equal assertions check order as well as
        /// content.
        /// </summary>
        private static List<string> LoadedScenes()
        {
            List<string> paths = new List<string>();
            for (int i = 0; i < EngineScenes.sceneCount; i++)
            {
                paths.Add(EngineScenes.GetSceneAt(i).path);
            }
            return paths;
        }

        [Fact]
        public void LoadScene_SingleWaitsForTheEndOfTheFrameAndReleasesEarlierScenes_AdditiveKeepsThem()
        {
            SceneManager.LoadScene(s_level1);
            Assert.DoesNotContain("Assets/Scenes/Level1.unity", LoadedScenes());
            // A single-mode load shows no scene until a frame has run.
            Engine.RunFrame();
            Assert.Equal(new[] { "Assets/Scenes/Level1.unity" }, LoadedScenes());

            // The additive load appears at once, without a frame, next to Level1.
            SceneManager.LoadScene(s_level2, LoadSceneMode.Additive);
            Assert.Equal(new[] { "Assets/Scenes/Level1.unity", "Assets/Scenes/Level2.unity" }, LoadedScenes());
            Assert.Contains("level1", LoadedBundles());

            // A load by the name "LEVEL3" resolves to Assets/Scenes/Level3.unity, so the lookup
            // ignores case here.
            SceneManager.LoadScene("LEVEL3");
            RunFrames();
            Assert.Equal(new[] { "Assets/Scenes/Level3.unity" }, LoadedScenes());
            Assert.DoesNotContain("level1", LoadedBundles());
            Assert.DoesNotContain("level2", LoadedBundles());
            Assert.Equal($"Level1.unity ({s_level1.m_assetID})", s_level1.ToString());
        }

        [Fact]
        public void LoadScene_SingleReleasesAnEarlierSceneWhoseBundleIsReloading_AndItLoadsAgainLater()
        {
            SoftReference<Object> level3 = Ref<Object>("Level3.unity");
            LoadResult? reloaded = null;
            SceneManager.LoadScene(s_level1);
            RunFrames();
            SceneManager.LoadScene(new SceneReference(level3.m_assetID), LoadSceneMode.Additive);
            // Level3 is released and reloaded, so its bundle is still loading when the single-mode
            // load of Level2 releases earlier scenes.
            level3.Release();
            level3.LoadAsync();
            SceneManager.LoadScene(s_level2);
            RunFrames();

            level3.LoadAsync((id, result) => reloaded = result);
            RunFrames();

            Assert.Equal(LoadResult.Succeeded, reloaded);
            level3.Release();
            RunFrames();
        }

        [Fact]
        public void LoadSceneAsync_HoldsUntilActivationIsAllowed_ThenReplacesEarlierScenes()
        {
            SceneManager.LoadScene(s_level1);
            RunFrames();

            ILoadSceneAsyncOperation operation = SceneManager.LoadSceneAsync(s_level2);
            operation.AllowSceneActivation = false;
            float progress = operation.Progress;
            // Runs up to 20 frames while checking that progress never goes down; the test then
            // checks that the scene reached the loaded-but-not-activated state.
            for (int i = 0; i < 20 && !operation.IsLoadedButNotActivated; i++)
            {
                Engine.RunFrame();
                Assert.True(operation.Progress >= progress);
                progress = operation.Progress;
            }
            Assert.True(operation.IsLoadedButNotActivated);
            Assert.False(operation.IsDone);
            Assert.Equal(new[] { "Assets/Scenes/Level1.unity" }, LoadedScenes());

            operation.AllowSceneActivation = true;
            RunFrames();

            Assert.True(operation.IsDone);
            Assert.Equal(1f, operation.Progress);
            Assert.Equal(new[] { "Assets/Scenes/Level2.unity" }, LoadedScenes());
            // The earlier scene's bundle is gone only after further frames, not at the moment
            // activation completes.
            RunFrames();
            Assert.DoesNotContain("level1", LoadedBundles());
        }
    }
}
