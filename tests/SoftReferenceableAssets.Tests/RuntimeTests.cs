/*
 * Exercises the soft-reference runtime through the shared RuntimeFixture: tests resolve asset IDs
 * against the configured manifests, load assets synchronously or across frames, and count
 * references through Release, HoldReference, clones and reference holders. Bundle membership is
 * read back through LoadedBundles, and every release is followed by RunFrames before a test checks
 * what was unloaded. Logged errors are collected with CaptureErrors so that expected failures can
 * be matched by their text. Because the tests share one fixture, each test releases what it loaded
 * so the next test starts without held bundles.
 */
using System.IO;
using UnityEngine;
using Xunit;
using static SoftReferenceableAssets.Tests.RuntimeFixture;

namespace SoftReferenceableAssets.Tests
{
    /// <summary>
    /// xunit never runs classes in the same named collection in parallel, so these tests and
    /// SceneTests take turns on the one runtime they share.
    /// </summary>
    [Collection("Runtime")]
    public class RuntimeTests
    {
        private readonly RuntimeFixture m_fixture;

        /// <summary>
        /// Receives the fixture object that xunit supplies for the collection; it is built once and
        /// reused by every test here.
        /// </summary>
        public RuntimeTests(RuntimeFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void Configuration_AddsTheExtendedAndExtraManifests_AndIsRefusedAfterFirstUse()
        {
            Assert.Equal(Path.Combine(Application.streamingAssetsPath, "SoftRef"), Shared.GetBuildDirectory());
            Assert.Equal("Assets/Props/Crate.prefab", Runtime.GetAssetPath(Id("Crate.prefab")));
            // Statue is only listed by the extra manifest, so resolving it shows that manifest was
            // added alongside the extended one.
            Assert.Equal("Assets/Extra/Statue.prefab", Runtime.GetAssetPath(Id("Statue.prefab")));
            Assert.Equal(Id("Flag.prefab"), Runtime.GetAllAssetPathsInBundleMappedToAssetID()["Assets/Mod/Flag.prefab"]);
            Assert.Equal("Flag", Shared.GetFileName("Assets/Mod/Flag.prefab"));

            // Both configuration calls are refused once the runtime has been used, and the refusal
            // is reported as a logged error, not an exception.
            Assert.Contains("MakeAllAssetsLoadable() must be called before", CaptureErrors(Runtime.MakeAllAssetsLoadable));
            Assert.Contains("AddManifest() must be called before", CaptureErrors(() => Runtime.AddManifest("other")));
        }

        [Fact]
        public void Load_LoadsTheBundleAndItsDependencies_ThenTheAsset()
        {
            SoftReference<GameObject> crate = Ref<GameObject>("Crate.prefab");

            Assert.Equal(LoadResult.Succeeded, crate.Load());

            Assert.Equal("Crate", crate.Asset.name);
            Assert.True(crate.IsValid);
            Assert.True(crate.IsLoaded);
            Assert.Equal("Crate", crate.Name);
            // ToString joins the asset's file name and its ID, for example "Crate.prefab (id)".
            Assert.Equal($"Crate.prefab ({crate.m_assetID})", crate.ToString());
            Assert.Contains("props", LoadedBundles());
            Assert.Contains("shared", LoadedBundles());
        }

        [Fact]
        public void Load_FailsForAnAssetItsBundleDoesNotHold()
        {
            SoftReference<GameObject> ghost = Ref<GameObject>("Ghost.prefab");

            Assert.Equal(LoadResult.Failed, ghost.Load());

            Assert.False(ghost.IsLoaded);
            Assert.Null(ghost.Asset);
            // The bundle stays loaded after the asset load fails and is unloaded only once the
            // reference is released and frames have run.
            Assert.Contains("attic", LoadedBundles());
            ghost.Release();
            RunFrames();
            Assert.DoesNotContain("attic", LoadedBundles());
        }

        [Fact]
        public void LoadAsync_LoadsOverFrames_AndCallsBackEveryWay()
        {
            SoftReference<GameObject> barrel = Ref<GameObject>("Barrel.prefab");
            LoadResult? handled = null, compatibility = null, late = null;

            // Both callback overloads are registered before any frame runs, so neither fires until
            // RunFrames finishes the load.
            barrel.LoadAsync((id, result) => handled = result);
            barrel.LoadAsync(result => compatibility = result);
            Assert.True(barrel.IsLoading);
            Assert.Null(handled);
            RunFrames();

            Assert.Equal(LoadResult.Succeeded, handled);
            Assert.Equal(LoadResult.Succeeded, compatibility);
            Assert.True(barrel.IsLoaded);
            // A callback registered after the load has finished fires at once, with no frame
            // needed.
            barrel.LoadAsync((id, result) => late = result);
            Assert.Equal(LoadResult.Succeeded, late);
        }

        [Fact]
        public void LoadAsync_ReportsFailure_ForAnAssetItsBundleDoesNotHold()
        {
            SoftReference<GameObject> ghost = Ref<GameObject>("Ghost.prefab");
            LoadResult? waited = null, framed = null;

            ghost.LoadAsync((id, result) => waited = result);
            // WaitForLoadToComplete finishes the load on the spot and runs the pending callback
            // before returning.
            ghost.WaitForLoadToComplete();
            Assert.Equal(LoadResult.Failed, waited);
            ghost.LoadAsync((id, result) => framed = result);
            RunFrames();
            Assert.Equal(LoadResult.Failed, framed);

            ghost.Release();
            // The second Release goes beyond the references taken; the test checks nothing about
            // it apart from the frames running.
            ghost.Release();
            RunFrames();
        }

        [Fact]
        public void LoadAsync_FailsWhenARequiredBundleFailsToLoad()
        {
            SoftReference<GameObject> jar = Ref<GameObject>("Jar.prefab");
            SoftReference<GameObject> rock = Ref<GameObject>("Rock.prefab");
            LoadResult? jarResult = null, rockResult = null;

            // The failing bundle logs errors; capturing them keeps that output out of the run, and
            // Rock's load starts only after Jar's has failed.
            CaptureErrors(() =>
            {
                jar.LoadAsync((id, result) => jarResult = result);
                RunFrames();
                rock.LoadAsync((id, result) => rockResult = result);
                rock.WaitForLoadToComplete();
            });

            Assert.Equal(LoadResult.Failed, jarResult);
            Assert.False(jar.IsLoading);
            Assert.False(jar.IsLoaded);
            Assert.Equal(LoadResult.Failed, rockResult);
            Assert.False(rock.IsLoaded);
            jar.Release();
            rock.Release();
            RunFrames();
            // The bundle that failed is gone from LoadedBundles once both references are released.
            Assert.DoesNotContain("cellar", LoadedBundles());
        }

        [Fact]
        public void WaitForLoadToComplete_FinishesABackgroundLoadAtOnce()
        {
            SoftReference<GameObject> statue = Ref<GameObject>("Statue.prefab");

            statue.LoadAsync();
            statue.WaitForLoadToComplete();

            Assert.True(statue.IsLoaded);
            Assert.Equal("Statue", statue.Asset.name);
        }

        [Fact]
        public void CallsMadeDuringSetup_AreQueuedAndReplayed()
        {
            Assert.True(m_fixture.m_queuedWasLoadingDuringSetup);

            // The replayed callback ran exactly once, succeeded, and did so on the thread the
            // fixture recorded as the main thread.
            Assert.Equal(new[] { (LoadResult.Succeeded, m_fixture.m_mainThreadID) }, m_fixture.m_queuedResults);
            Assert.True(Ref<GameObject>("Queued.prefab").IsLoaded);
        }

        [Fact]
        public void Release_UnloadsWhatNothingHolds_ButKeepsABundleAnotherHeldAssetNeeds()
        {
            SoftReference<GameObject> sword = Ref<GameObject>("Sword.prefab");
            SoftReference<GameObject> shield = Ref<GameObject>("Shield.prefab");
            sword.Load();
            shield.Load();
            // Sword now has two references, one from Load and one from HoldReference, so the first
            // Release leaves it loaded.
            sword.HoldReference();

            sword.Release();
            RunFrames();
            Assert.True(sword.IsLoaded);

            sword.Release();
            RunFrames();
            Assert.False(sword.IsLoaded);
            Assert.DoesNotContain("weapons", LoadedBundles());
            // metal stays loaded after sword's release because shield, still held, also depends on
            // it.
            Assert.Contains("metal", LoadedBundles());

            shield.Release();
            RunFrames();
            Assert.False(shield.IsLoaded);
            Assert.DoesNotContain("armour", LoadedBundles());
            // metal unloads only when shield, its last holder, is released.
            Assert.DoesNotContain("metal", LoadedBundles());
        }

        [Fact]
        public void Instantiate_ClonesWithEveryOverload_AndTheClonesHoldTheAsset()
        {
            SoftReference<GameObject> lamp = Ref<GameObject>("Lamp.prefab");
            // Each overload loads the asset and gives its clone a reference; nothing else holds
            // lamp, so it stays loaded only as long as a clone exists.
            GameObject[] clones =
            {
                Utils.Instantiate(lamp),
                Utils.Instantiate(lamp, new Transform()),
                Utils.Instantiate(lamp, new Vector3(), new Quaternion()),
                Utils.Instantiate(lamp, new Vector3(), new Quaternion(), new Transform()),
            };

            RunFrames();
            foreach (GameObject clone in clones)
            {
                Assert.Equal("Lamp(Clone)", clone.name);
                Assert.True(lamp.IsLoaded);
                Object.Destroy(clone);
            }
            // Once every clone is destroyed and frames run, lamp and its bundle are unloaded.
            RunFrames();

            Assert.False(lamp.IsLoaded);
            Assert.DoesNotContain("furniture", LoadedBundles());
        }

        [Fact]
        public void Instantiate_LogsReleasesAndGivesNull_WhenTheLoadFails()
        {
            SoftReference<GameObject> ghost = Ref<GameObject>("Ghost.prefab");
            // The clone starts as a non-null marker, so the null assertion shows Instantiate
            // itself returned null.
            GameObject clone = new GameObject("marker");

            string log = CaptureErrors(() => clone = Utils.Instantiate(ghost));

            Assert.Null(clone);
            Assert.Contains("Failed to load Ghost.prefab", log);
            RunFrames();
            // The failed Instantiate releases its own reference, so the bundle unloads after
            // frames run.
            Assert.DoesNotContain("attic", LoadedBundles());
        }

        [Fact]
        public void ReferenceHolders_HoldUntilReleasedOrDestroyed()
        {
            SoftReference<GameObject> stool = Ref<GameObject>("Stool.prefab");
            GameObject owner = new GameObject("owner");
            IReferenceHolder holder = owner.GetReferenceHolder();
            // GetReferenceHolder gives back the same holder each time it is called on the same
            // object.
            Assert.Same(holder, owner.GetReferenceHolder());

            stool.Load();
            // Load's reference is handed to owner and HoldReferenceTo adds a second, so releasing
            // one through holder leaves stool loaded until owner is destroyed.
            owner.TransferReference(stool);
            owner.HoldReferenceTo(stool);
            holder.ReleaseReferenceTo(stool);
            RunFrames();
            Assert.True(stool.IsLoaded);
            Object.Destroy(owner);
            RunFrames();
            Assert.False(stool.IsLoaded);

            ReferenceHolder other = new GameObject("other").AddComponent<ReferenceHolder>();
            // Releasing a reference the holder never took logs an error and changes nothing.
            Assert.Contains("Couldn't find reference to release!", CaptureErrors(() => other.ReleaseReferenceTo(stool)));
            other.HoldReferenceTo(stool);
            stool.LoadAsync();
            RunFrames();
            Assert.True(stool.IsLoaded);
            // The holder's reference and the one from LoadAsync are dropped separately; stool
            // unloads only after both are gone.
            other.ReleaseAllReferences();
            stool.Release();
            RunFrames();
            Assert.False(stool.IsLoaded);
        }
    }
}
