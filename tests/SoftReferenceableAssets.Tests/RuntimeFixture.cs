/*
 * Lays out the build that the Runtime tests share: bundle files, a binary base manifest, a text
 * extended manifest and a mod manifest in its own folder. Id and Ref turn asset file names into
 * the AssetIDs handed out while writing. Fields record how the first, queued load went and on
 * which thread it finished, for tests to assert on. Parallel test runs are turned off for the
 * assembly, because the engine's frame state and the swapped Console.Error are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoftReferenceableAssets.Tests
{
    /// <summary>
    /// Runtime keeps one loader for the whole process: this lays out a game's build under
    /// StreamingAssets/SoftRef once, configures the runtime and makes its first call.
    /// </summary>
    public class RuntimeFixture
    {
        // bundle name -> (dependencies, asset paths); a path marked with ! is in the manifest but not in the bundle
        private static readonly Dictionary<string, (string[] Dependencies, string[] Assets)> s_baseBundles = new Dictionary<string, (string[], string[])>
        {
            // attic gets an empty file, so its manifest entry points at nothing; metal is shared
            // by weapons and armour; the file for lost is deleted below, so cellar has a
            // dependency that cannot load.
            ["shared"] = (new string[0], new[] { "Assets/Shared/Wood.mat" }),
            ["props"] = (new[] { "shared" }, new[] { "Assets/Props/Crate.prefab", "Assets/Props/Barrel.prefab", "Assets/Props/Queued.prefab", "Assets/Props/Stool.prefab" }),
            ["attic"] = (new string[0], new[] { "!Assets/Attic/Ghost.prefab" }),
            ["metal"] = (new string[0], new[] { "Assets/Metal/Steel.mat" }),
            ["weapons"] = (new[] { "metal" }, new[] { "Assets/Weapons/Sword.prefab" }),
            ["armour"] = (new[] { "metal" }, new[] { "Assets/Armour/Shield.prefab" }),
            ["furniture"] = (new string[0], new[] { "Assets/Furniture/Lamp.prefab" }),
            ["level1"] = (new string[0], new[] { "Assets/Scenes/Level1.unity" }),
            ["level2"] = (new string[0], new[] { "Assets/Scenes/Level2.unity" }),
            ["level3"] = (new string[0], new[] { "Assets/Scenes/Level3.unity" }),
            ["lost"] = (new string[0], new[] { "Assets/Lost/Rock.prefab" }),
            ["cellar"] = (new[] { "lost" }, new[] { "Assets/Cellar/Jar.prefab" }),
        };

        /// <summary>
        /// Maps a file name with its extension, such as Queued.prefab, to its ID; file names must
        /// be unique across all manifests, or Add throws.
        /// </summary>
        private static readonly Dictionary<string, AssetID> s_ids = new Dictionary<string, AssetID>();

        public readonly bool m_queuedWasLoadingDuringSetup;
        /// <summary>
        /// The thread that built the fixture, for tests to check which thread delivered a callback.
        /// </summary>
        public readonly int m_mainThreadID = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Each callback's result paired with the ID of the thread that ran it.
        /// </summary>
        public readonly List<(LoadResult, int)> m_queuedResults = new List<(LoadResult, int)>();

        public RuntimeFixture()
        {
            Engine.Start();
            string buildDirectory = Shared.GetBuildDirectory();
            // Clears a previous run's build so no stale bundle or manifest is read.
            if (Directory.Exists(buildDirectory))
            {
                Directory.Delete(buildDirectory, true);
            }

            AssetBundleManifest baseManifest = new AssetBundleManifest(Shared.c_BundlesSubfolder);
            foreach (var bundle in s_baseBundles)
            {
                WriteBundle(baseManifest, Path.Combine(buildDirectory, Shared.c_BundlesSubfolder), bundle.Key, bundle.Value.Assets);
                baseManifest.AddBundleDependencies(bundle.Key, bundle.Value.Dependencies);
            }
            baseManifest.SerializeToDisk(Path.Combine(buildDirectory, Shared.c_ManifestFileName), SerializationFormat.Binary);
            // The manifest names a bundle whose file is missing, so loading it fails.
            File.Delete(Path.Combine(buildDirectory, Shared.c_BundlesSubfolder, "lost"));

            AssetBundleManifest extendedManifest = new AssetBundleManifest(Shared.c_BundlesSubfolder);
            WriteBundle(extendedManifest, Path.Combine(buildDirectory, Shared.c_BundlesSubfolder), "extra", new[] { "Assets/Extra/Statue.prefab" });
            extendedManifest.SerializeToDisk(Path.Combine(buildDirectory, Shared.c_ManifestExtendedFileName), SerializationFormat.Text);

            string modDirectory = Path.Combine(buildDirectory, "Mods");
            // The bundles folder is ".", so the mod's bundles resolve beside its manifest in Mods.
            AssetBundleManifest modManifest = new AssetBundleManifest(".");
            WriteBundle(modManifest, modDirectory, "mod", new[] { "Assets/Mod/Flag.prefab" });
            modManifest.SerializeToDisk(Path.Combine(modDirectory, "manifest"), SerializationFormat.Text);

            Runtime.MakeAllAssetsLoadable();
            // The mod manifest sits outside the bundles folder and is registered by its path
            // before the first load call.
            Runtime.AddManifest(Path.Combine(modDirectory, "manifest"));

            // The first Runtime call: made while the loader sets up, it is queued until then.
            SoftReference<GameObject> queued = Ref<GameObject>("Queued.prefab");
            queued.LoadAsync((id, result) => m_queuedResults.Add((result, Environment.CurrentManagedThreadId)));
            // Read right after the call, before any frame has run.
            m_queuedWasLoadingDuringSetup = queued.IsLoading;

            // Setup ends on the main thread, in a frame after the worker is done.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Stops at the first result or after ten seconds; callbacks posted to the main thread
            // run only inside RunFrame, and the sleep leaves time for the worker.
            while (m_queuedResults.Count == 0 && stopwatch.Elapsed.TotalSeconds < 10)
            {
                Engine.RunFrame();
                Thread.Sleep(1);
            }
        }

        private static void WriteBundle(AssetBundleManifest manifest, string directory, string bundleName, string[] assets)
        {
            Directory.CreateDirectory(directory);
            // Paths marked with ! are left out of the bundle file but still enter the manifest
            // with the mark stripped.
            File.WriteAllLines(Path.Combine(directory, bundleName), assets.Where(path => !path.StartsWith("!")));
            foreach (string path in assets)
            {
                // Numbers run 1, 2, 3 in writing order across all manifests, so no ID is all
                // zeros.
                AssetID id = new AssetID(0, 0, 0, (uint)s_ids.Count + 1);
                s_ids.Add(Shared.GetFileName(path.TrimStart('!'), true), id);
                manifest.AddAssetLocation(id, new AssetLocation(bundleName, path.TrimStart('!')));
            }
        }

        public static AssetID Id(string fileName)
        {
            return s_ids[fileName];
        }

        public static SoftReference<T> Ref<T>(string fileName) where T : UnityEngine.Object
        {
            return new SoftReference<T>(Id(fileName));
        }

        public static void RunFrames(int count = 5)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.RunFrame();
            }
        }

        public static string[] LoadedBundles()
        {
            return AssetBundle.GetAllLoadedAssetBundles().Select(bundle => bundle.name).OrderBy(name => name).ToArray();
        }

        /// <summary>
        /// What Debug.LogError wrote while the action ran.
        /// </summary>
        public static string CaptureErrors(Action action)
        {
            // Console.Error is restored even if the action throws, as an assertion inside it can.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return captured.ToString();
        }
    }

    /// <summary>
    /// Test classes in the Runtime collection share a single RuntimeFixture, built once before the
    /// first of them.
    /// </summary>
    [CollectionDefinition("Runtime")]
    public class RuntimeCollection : ICollectionFixture<RuntimeFixture>
    {
    }
}
