/*
 * Holds one manifest: a bundles directory relative to the manifest file, each bundle's dependency
 * list, and each asset ID's bundle and path. Both maps are SortedLists, so output is ordered by
 * key. SerializeToDisk writes a binary or a text form, each starting with a header naming its
 * format and then a version. DeserializeFromDisk tries binary first and falls back to text only
 * when the binary header doesn't match. Both readers return null on a version out of range or any
 * exception. The file path is kept so the bundles directory can be resolved against the manifest's
 * own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public class AssetBundleManifest
    {
        /// <summary>
        /// Version written on save. Readers accept the range from the minimum compatible version up
        /// to this one, inclusive, which is currently only 2.
        /// </summary>
        private const uint c_SerializationFormatVersion = 2;
        private const uint c_MinimumCompatibleSerializationFormatVersion = 2;

        // Both serialization formats should start with this string, followed by it's type (ex: "SoftRef manifest - Binary").
        private const string c_ManifestHeader = "SoftRef manifest";

        /// <summary>
        /// Set only when the manifest is read from disk; GetAbsoluteBundlesDirectory needs it.
        /// </summary>
        private string m_filepath;

        public readonly string m_bundlesDirectory;
        public readonly SortedList<string, string[]> m_bundleDependenciesMap;
        /// <summary>
        /// Ordered by AssetID.CompareTo, so entries serialize from the most significant word
        /// downward.
        /// </summary>
        public readonly SortedList<AssetID, AssetLocation> m_assetToLocationMap;

        public uint AssetCount { get { return (uint)m_assetToLocationMap.Count; } }

        private AssetBundleManifest(string bundlesDirectory, string filePath)
        {
            m_filepath = filePath;
            m_bundlesDirectory = bundlesDirectory;
            m_assetToLocationMap = new SortedList<AssetID, AssetLocation>();
            m_bundleDependenciesMap = new SortedList<string, string[]>();
        }

        /// <summary>
        /// Builds a manifest in memory, with no file path recorded.
        /// </summary>
        public AssetBundleManifest(string bundlesDirectory)
        {
            m_filepath = null;
            m_bundlesDirectory = bundlesDirectory;
            m_assetToLocationMap = new SortedList<AssetID, AssetLocation>();
            m_bundleDependenciesMap = new SortedList<string, string[]>();
        }

        public string GetAbsoluteBundlesDirectory()
        {
            // The parent folder is cut at the last slash of either kind. For example,
            // "/game/SoftRef/manifest" gives "/game/SoftRef", and a relative bundles directory
            // "Bundles" then resolves to "/game/SoftRef/Bundles".
            int lastIndex = m_filepath.LastIndexOfAny(new char[] { '/', '\\' });
            string filepathParentDir = m_filepath.Substring(0, lastIndex);
            string bundlesDir = Path.GetFullPath(m_bundlesDirectory, filepathParentDir);
            return bundlesDir;
        }

        public void SerializeToDisk(string path, SerializationFormat format)
        {
            void SerializeAsBinary(string filepath)
            {
                // BinaryWriter.Write(string) writes a length-prefixed UTF-8 string, which
                // BinaryReader.ReadString reads back in the deserializer.
                var writer = new BinaryWriter(File.OpenWrite(filepath));
                byte[] header = Encoding.UTF8.GetBytes(c_ManifestHeader + " - Binary");
                // The header bytes go out raw with no length prefix, so the reader compares
                // exactly that many leading bytes.
                writer.Write(header);
                writer.Write(c_SerializationFormatVersion);
                writer.Write(m_bundlesDirectory);
                writer.Write((uint)m_bundleDependenciesMap.Count);
                foreach (KeyValuePair<string, string[]> pair in m_bundleDependenciesMap)
                {
                    writer.Write(pair.Key);
                    writer.Write((uint)pair.Value.Length);
                    for (int i = 0; i < pair.Value.Length; ++i)
                    {
                        writer.Write(pair.Value[i]);
                    }
                }
                writer.Write((uint)m_assetToLocationMap.Count);
                foreach (KeyValuePair<AssetID, AssetLocation> pair in m_assetToLocationMap)
                {
                    // IDs are stored most significant word first, matching the argument order of
                    // the AssetID constructor in the reader.
                    writer.Write(pair.Key.v3);
                    writer.Write(pair.Key.v2);
                    writer.Write(pair.Key.v1);
                    writer.Write(pair.Key.v0);
                    writer.Write(pair.Value.m_bundleName);
                    writer.Write(pair.Value.m_path);
                }
                // File.OpenWrite does not truncate. Cutting the length here stops a shorter
                // manifest from keeping the tail of a longer file it overwrote.
                writer.BaseStream.SetLength(writer.BaseStream.Position);
                writer.Close();
            }
            void SerializeAsText(string filepath)
            {
                var writer = new StreamWriter(File.OpenWrite(filepath), Encoding.UTF8);
                writer.WriteLine(c_ManifestHeader + " - Text");
                writer.WriteLine("version: " + c_SerializationFormatVersion.ToString());
                writer.WriteLine("bundles directory: " + m_bundlesDirectory);
                // Empty sections are omitted entirely, and the text reader treats both section
                // headers as optional.
                if (m_bundleDependenciesMap.Count > 0)
                {
                    writer.WriteLine("bundle dependencies:");
                    foreach (KeyValuePair<string, string[]> pair in m_bundleDependenciesMap)
                    {
                        writer.WriteLine("- bundle: " + pair.Key);
                        writer.WriteLine("  dependencies: ");
                        for (int i = 0; i < pair.Value.Length; ++i)
                        {
                            writer.WriteLine("  - " + pair.Value[i]);
                        }
                    }
                }
                if (m_assetToLocationMap.Count > 0)
                {
                    writer.WriteLine("asset locations:");
                    foreach (KeyValuePair<AssetID, AssetLocation> pair in m_assetToLocationMap)
                    {
                        // ToString gives 32 hex digits, which AssetID.TryParse accepts on reading.
                        writer.WriteLine("- asset ID: " + pair.Key.ToString());
                        writer.WriteLine("  bundle: " + pair.Value.m_bundleName);
                        writer.WriteLine("  path in bundle: " + pair.Value.m_path);
                    }

                }
                writer.BaseStream.SetLength(writer.BaseStream.Position);
                writer.Close();
            }
            // Any other format value writes nothing.
            switch (format)
            {
                case SerializationFormat.Binary:
                    SerializeAsBinary(path);
                    break;
                case SerializationFormat.Text:
                    SerializeAsText(path);
                    break;
            }
        }

        public static AssetBundleManifest DeserializeFromDisk(string path)
        {
            if(!File.Exists(path))
            {
                Debug.LogError("Manifest file at path \"" + path + "\" doesn't exist!");
                return null;
            }

            bool binaryMissingHeader;
            // The flag is reused: after the text attempt it means the text header is missing too.
            var manifest = DeserializeFromDiskAsBinary(path, out binaryMissingHeader);
            if (binaryMissingHeader)
            {
                manifest = DeserializeFromDiskAsText(path, out binaryMissingHeader);
            }
            // A matching header followed by a parse failure returns null with the flag false. That
            // failure has already been logged by the reader, so nothing more is logged here.
            if (binaryMissingHeader)
            {
                Debug.LogError("Manifest file at path \"" + path + "\" is missing its header and therefore can't be read!");
                return null;
            }
            return manifest;
        }

        public void AddAssetLocation(AssetID assetID, AssetLocation location)
        {
            // SortedList.Add throws on a duplicate ID; while reading, the readers' catch turns
            // that into a null manifest.
            m_assetToLocationMap.Add(assetID, location);
        }

        public void AddBundleDependencies(string bundleName, string[] dependencies)
        {
            m_bundleDependenciesMap.Add(bundleName, dependencies);
        }

        internal static AssetBundleManifest DeserializeFromDiskAsBinary(string path, out bool isMissingHeader)
        {
            var reader = new BinaryReader(File.OpenRead(path));
            AssetBundleManifest manifest = null;
            isMissingHeader = false;
            try
            {
                byte[] headerShouldBe = Encoding.UTF8.GetBytes(c_ManifestHeader + " - Binary");
                // ReadBytes returns fewer bytes on a short file, so a file shorter than the header
                // fails this comparison instead of throwing.
                byte[] headerMaybe = reader.ReadBytes(headerShouldBe.Length);
                isMissingHeader = !System.Linq.Enumerable.SequenceEqual(headerMaybe, headerShouldBe);
                if (isMissingHeader)
                {
                    return null;
                }

                uint version = reader.ReadUInt32();
                if(version < c_MinimumCompatibleSerializationFormatVersion)
                {
                    Debug.LogError(string.Format("Failed to deserialize from disk! File version ({0}) is unsupported!", version));
                    return null;
                }
                if (version > c_SerializationFormatVersion)
                {
                    Debug.LogError(string.Format("Failed to deserialize from disk! File version ({0}) is newer than current version ({1}) and is therefore not supported!", version, c_SerializationFormatVersion));
                    return null;
                }

                // The bundles directory is the first length-prefixed string after the version.
                manifest = new AssetBundleManifest(reader.ReadString(), path);

                uint mapCount = reader.ReadUInt32();
                for(uint i = 0; i < mapCount; ++i)
                {
                    string bundle = reader.ReadString();
                    uint bundleDependenciesCount = reader.ReadUInt32();
                    string[] deps = new string[bundleDependenciesCount];
                    for (int j = 0; j < deps.Length; ++j)
                    {
                        deps[j] = reader.ReadString();
                    }
                    manifest.AddBundleDependencies(bundle, deps);
                }


                mapCount = reader.ReadUInt32();
                for (uint i = 0; i < mapCount; ++i)
                {
                    // Arguments are evaluated left to right, so the four reads fill v3 down to v0.
                    AssetID assetID = new AssetID(reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32());
                    AssetLocation location = new AssetLocation(reader.ReadString(), reader.ReadString());

                    manifest.AddAssetLocation(assetID, location);
                }

            }
            catch (Exception e)
            {
                Debug.LogError(string.Format("Exception thrown while deserializing file {0} from disk as binary:\n{1}", path, e));
                return null;
            }
            finally
            {
                // finally closes the reader on every path, including the early returns.
                reader.Close();
            }
            return manifest;
        }

        internal static AssetBundleManifest DeserializeFromDiskAsText(string path, out bool isMissingHeader)
        {
            var reader = new StreamReader(File.OpenRead(path));
            AssetBundleManifest manifest = null;
            isMissingHeader = false;
            try
            {
                string line = reader.ReadLine();
                string headerShouldBe = c_ManifestHeader + " - Text";
                // An empty file makes ReadLine return null, and StartsWith then throws. The catch
                // below reports that as a text parse error, not as a missing header.
                isMissingHeader = !line.StartsWith(headerShouldBe);
                if (isMissingHeader)
                {
                    return null;
                }

                line = reader.ReadLine();
                if (!line.StartsWith("version:"))
                {
                    throw new Exception("Expected version!");
                }               
                // The text after the first colon is parsed, so "version: 2" gives 2.
                if(!int.TryParse(line.Substring(line.IndexOf(":") + 1).Trim(), out int version))
                {
                    throw new Exception("Failed to parse version!");
                }        
                // int.TryParse accepts negative numbers, so they are rejected before the
                // comparison with the unsigned range.
                if (version < 0)
                {
                    Debug.LogError(string.Format("Failed to deserialize from disk! File version ({0}) can't be less than 0!", version));
                    return null;
                }
                if (version < c_MinimumCompatibleSerializationFormatVersion)
                {
                    Debug.LogError(string.Format("Failed to deserialize from disk! File version ({0}) is unsupported!", version));
                    return null;
                }
                if (version > c_SerializationFormatVersion)
                {
                    Debug.LogError(string.Format("Failed to deserialize from disk! File version ({0}) is newer than current version ({1}) and is therefore not supported!", version, c_SerializationFormatVersion));
                    return null;
                }

                line = reader.ReadLine();
                if (!line.StartsWith("bundles directory:"))
                {
                    throw new Exception("Expected bundles directory!");
                }              
                // Only the first colon splits the line, so "bundles directory: C:/x" gives "C:/x".
                string bundlesDirectory = line.Substring(line.IndexOf(":") + 1).Trim();
                manifest = new AssetBundleManifest(bundlesDirectory, path);

                line = reader.ReadLine();
                // This line is the dependency header, the asset header, or null at end of file.
                if (!string.IsNullOrEmpty(line) && line.StartsWith("bundle dependencies:"))
                {
                    line = reader.ReadLine();
                    // Each bundle's inner loop stops at the first line not starting with "  - ".
                    // That line is the next "- bundle:" entry, the asset section or the end of file.
                    while(!string.IsNullOrEmpty(line) && line.StartsWith("- bundle:"))
                    {
                        string bundleName = line.Substring(line.IndexOf(":") + 1).Trim();
                        line = reader.ReadLine();
                        if (!line.StartsWith("  dependencies:"))
                        {
                            throw new Exception("Expected dependencies!");
                        }
                        List<string> deps = new List<string>();
                        line = reader.ReadLine();
                        while (!string.IsNullOrEmpty(line) && line.StartsWith("  - "))
                        {
                            deps.Add(line.Substring(4).Trim());
                            line = reader.ReadLine();
                        }
                        manifest.AddBundleDependencies(bundleName, deps.ToArray());
                    }
                }

                // line still holds whatever ended the dependency section, so a file with no
                // dependencies arrives here directly.
                if (!string.IsNullOrEmpty(line) && line.StartsWith("asset locations:"))
                {
                    line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line) && line.StartsWith("- asset ID:"))
                    {
                        // AssetID.TryParse trims its input, so the space after the colon is
                        // accepted.
                        if(!AssetID.TryParse(line.Substring(line.IndexOf(":") + 1), out AssetID assetID))
                        {
                            throw new Exception("Failed to parse asset ID!");
                        }
                        
                        line = reader.ReadLine();
                        if (!line.StartsWith("  bundle:"))
                        {
                            throw new Exception("Expected bundle!");
                        }
                        string bundleName = line.Substring(line.IndexOf(":") + 1).Trim();

                        line = reader.ReadLine();
                        if (!line.StartsWith("  path in bundle:"))
                        {
                            throw new Exception("Expected path in bundle!");
                        }
                        string pathInBundle = line.Substring(line.IndexOf(":") + 1).Trim();


                        manifest.AddAssetLocation(assetID, new AssetLocation(bundleName, pathInBundle));
                        // A blank line or any other text ends the asset list, and the rest of the
                        // file is ignored.
                        line = reader.ReadLine();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError(string.Format("Exception thrown while deserializing file {0} from disk as text:\n{1}", path, e));
                return null;
            }
            finally
            {
                reader.Close();
            }
            return manifest;
        }
    }
}
