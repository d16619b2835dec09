/*
 * Constants and path helpers shared by the loader code. The build directory is the "SoftRef"
 * folder under StreamingAssets, resolved to a full path once and cached.
 * PrecacheRuntimeDataForMultithreading fills that cache on the main thread, so the background
 * worker reads only the cached string.
 */
using System.IO;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public static class Shared
    {
        public const string c_Name = "SoftRef";
        public const string c_NameNoSpace = c_Name;
        public const string c_ManifestFileEnding = "";
        public const string c_ManifestFileName = "manifest";
        public const string c_ManifestExtendedFileName = c_ManifestFileName + "_extended";
        public const string c_BundlesSubfolder = "Bundles";

        private static string s_buildDirectory;

        internal static void PrecacheRuntimeDataForMultithreading()
        {
            GetBuildDirectory();
        }

        public static string GetBuildDirectory()
        {
            if (s_buildDirectory == null)
            {
                // Computed on first call only; later calls return the cached string.
                s_buildDirectory = Path.GetFullPath(Path.Combine(Application.streamingAssetsPath, GetBuildDirectoryRelativeToStreamingAssets()));
            }
            return s_buildDirectory;
        }

        public static string GetBuildDirectoryRelativeToStreamingAssets()
        {
            return c_Name;
        }

        /// <summary>
        /// Strips everything up to the last slash of either kind and, unless told otherwise, the
        /// last extension. For example, "Assets/Scenes/Main.unity" gives "Main". A null path is
        /// returned as null.
        /// </summary>
        public static string GetFileName(string filePath, bool includeFileExtention = false)
        {
            string outPath = filePath;
            if (outPath != null)
            {
                int slashIndex = outPath.LastIndexOfAny(new char[] { '/', '\\' });
                if (slashIndex >= 0)
                {
                    outPath = outPath.Substring(slashIndex + 1);
                }

                if (!includeFileExtention)
                {
                    int dotIndex = outPath.LastIndexOf('.');
                    if (dotIndex >= 0)
                    {
                        outPath = outPath.Substring(0, dotIndex);
                    }
                }
            }

            return outPath;
        }
    }
}
