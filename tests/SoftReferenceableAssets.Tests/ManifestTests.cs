/*
 * Checks AssetBundleManifest on disk and AssetBundleDatabase's merging, each test in a fresh
 * temporary folder. Write builds one fixed manifest that most tests save in either format. The
 * tests then read back its header, its content and its bundles folder, check the error logged for
 * each unreadable file, and merge it with a second manifest. Errors are read through
 * RuntimeFixture.CaptureErrors, which swaps Console.Error, where Debug.LogError writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static SoftReferenceableAssets.Tests.RuntimeFixture;

namespace SoftReferenceableAssets.Tests
{
    public class ManifestTests : IDisposable
    {
        private static readonly AssetID s_crate = new AssetID(1, 2, 3, 4);
        private static readonly AssetID s_barrel = new AssetID(0xffffffff, 0, 0, 1);
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets
        /// its own folder, which Dispose deletes.
        /// </summary>
        private readonly string m_directory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(m_directory, true);
        }

        /// <summary>
        /// Puts crate and barrel in props and gives props two dependencies; crateBundle lets a test
        /// move only the crate.
        /// </summary>
        private string Write(string name, SerializationFormat format, string bundlesDirectory = "Bundles", string crateBundle = "props")
        {
            AssetBundleManifest manifest = new AssetBundleManifest(bundlesDirectory);
            manifest.AddAssetLocation(s_crate, new AssetLocation(crateBundle, "Assets/Props/Crate.prefab"));
            manifest.AddAssetLocation(s_barrel, new AssetLocation("props", "Assets/Props/Barrel.prefab"));
            manifest.AddBundleDependencies("props", new[] { "shared", "wood" });
            string path = Path.Combine(m_directory, name);
            manifest.SerializeToDisk(path, format);
            return path;
        }

        [Theory]
        [InlineData(SerializationFormat.Binary, "SoftRef manifest - Binary")]
        [InlineData(SerializationFormat.Text, "SoftRef manifest - Text")]
        public void SerializeToDisk_WritesTheFormatsHeader_AndCutsOffAnOlderLongerFile(SerializationFormat format, string header)
        {
            string path = Path.Combine(m_directory, "manifest");
            // A longer file already in place: the length check below fails unless SerializeToDisk
            // truncates it rather than writing over its start.
            File.WriteAllText(path, new string('x', 4096));

            Write("manifest", format);

            byte[] bytes = File.ReadAllBytes(path);
            // The header is searched for in its own length plus three bytes, so it need not begin
            // at byte zero.
            Assert.Contains(header, Encoding.UTF8.GetString(bytes.Take(header.Length + 3).ToArray()));
            Assert.True(bytes.Length < 4096);
        }

        [Theory]
        [InlineData(SerializationFormat.Binary)]
        [InlineData(SerializationFormat.Text)]
        public void DeserializeFromDisk_GivesBackWhatWasWritten(SerializationFormat format)
        {
            AssetBundleManifest manifest = AssetBundleManifest.DeserializeFromDisk(Write("manifest", format));

            Assert.Equal(2u, manifest.AssetCount);
            Assert.Equal("Assets/Props/Crate.prefab", manifest.m_assetToLocationMap[s_crate].m_path);
            Assert.Equal("props", manifest.m_assetToLocationMap[s_barrel].m_bundleName);
            Assert.Equal(new[] { "shared", "wood" }, manifest.m_bundleDependenciesMap["props"]);
            // The relative bundles folder resolves against the manifest file's own folder, giving
            // m_directory/Bundles.
            Assert.Equal(Path.Combine(m_directory, "Bundles"), manifest.GetAbsoluteBundlesDirectory());
        }

        /// <summary>
        /// A null content writes no file at all. In the binary cases, the four bytes after the
        /// header carry version 1 or 3 as a little-endian integer, each character being one byte in
        /// UTF-8.
        /// </summary>
        [Theory]
        [InlineData(null, "doesn't exist")]
        [InlineData("not a manifest\n", "missing its header")]
        [InlineData("SoftRef manifest - Text\nversion: 1\nbundles directory: Bundles\n", "(1) is unsupported")]
        [InlineData("SoftRef manifest - Text\nversion: 3\nbundles directory: Bundles\n", "(3) is newer")]
        [InlineData("SoftRef manifest - Binary\u0001\0\0\0", "(1) is unsupported")]
        [InlineData("SoftRef manifest - Binary\u0003\0\0\0", "(3) is newer")]
        public void DeserializeFromDisk_LogsAndGivesNull_ForAFileItCannotRead(string content, string error)
        {
            string path = Path.Combine(m_directory, "manifest");
            if (content != null)
            {
                File.WriteAllText(path, content);
            }

            // Starts null so the assertion proves the call returned null, not that the lambda
            // never ran.
            AssetBundleManifest manifest = null;
            string log = CaptureErrors(() => manifest = AssetBundleManifest.DeserializeFromDisk(path));

            Assert.Null(manifest);
            Assert.Contains(error, log);
        }

        [Fact]
        public void AssetBundleDatabase_MergesManifests_EarlierWinsAndDependenciesUnite()
        {
            // The first manifest is binary and uses the folder Bundles; the second is text, uses
            // Other, puts the crate in a different bundle and adds props dependencies that overlap
            // on wood.
            string first = Write("first", SerializationFormat.Binary, "Bundles", "props");
            AssetBundleManifest second = new AssetBundleManifest("Other");
            second.AddAssetLocation(s_crate, new AssetLocation("crates", "Assets/Crate.prefab"));
            second.AddAssetLocation(new AssetID(0, 0, 0, 9), new AssetLocation("crates", "Assets/Box.prefab"));
            second.AddBundleDependencies("props", new[] { "metal", "wood" });
            string secondPath = Path.Combine(m_directory, "second");
            second.SerializeToDisk(secondPath, SerializationFormat.Text);

            AssetBundleDatabase database = null;
            // The missing path between the two is logged and skipped, and the manifest after it is
            // still merged.
            string log = CaptureErrors(() => database = new AssetBundleDatabase(new[] { first, Path.Combine(m_directory, "missing"), secondPath }));

            Assert.Contains("doesn't exist", log);
            // The crate is in both manifests; the earlier one's location wins.
            Assert.Equal("props", database.GetLocation(s_crate).m_bundleName);
            Assert.Equal("crates", database.GetLocation(new AssetID(0, 0, 0, 9)).m_bundleName);
            Assert.Contains("was not registered", CaptureErrors(() => Assert.False(database.GetLocation(new AssetID(7, 7, 7, 7)).IsValid())));
            // Crate, barrel and box, with the crate counted once, make three IDs; a fourth must
            // come from elsewhere in the merge, since the test asks for exactly four.
            Assert.Equal(4, database.GetAllAssetIDs().Length);
            var bundles = database.GetAllBundleNamesAndPaths();
            // Each bundle's path joins the folder of the manifest that names it: props from the
            // first, crates from Other, and shared, named only as a dependency of props, still
            // under Bundles.
            Assert.Equal(Path.Combine(m_directory, "Bundles", "props"), bundles["props"]);
            Assert.Equal(Path.Combine(m_directory, "Other", "crates"), bundles["crates"]);
            Assert.Equal(Path.Combine(m_directory, "Bundles", "shared"), bundles["shared"]);
            // The union of shared and wood with metal and wood, wood counted once.
            Assert.Equal(new[] { "metal", "shared", "wood" }, database.GetAllDependencies("props").OrderBy(name => name));
        }
    }
}
