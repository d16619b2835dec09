/*
 * Merges several manifests read from disk into one lookup for the loader. The constructor
 * deserializes each path, keeps only the manifests that load, and compacts the array to their
 * count. The query methods then walk the manifests in order, so when an asset ID or bundle name
 * appears in more than one manifest, the earlier manifest wins. GetAllBundleNamesAndPaths resolves
 * each bundle name against the bundles directory of the first manifest that mentions it.
 * GetAllDependencies unions dependency lists across all manifests.
 */
using System.Collections.Generic;
using UnityEngine;
using Path = System.IO.Path;

namespace SoftReferenceableAssets
{
	public class AssetBundleDatabase
	{
		public readonly AssetBundleManifest[] m_assetBundleManifests;

		public AssetBundleDatabase(string[] manifestPaths)
		{
			// load manifests
			m_assetBundleManifests = new AssetBundleManifest[manifestPaths.Length];
			// numLoaded is also the next free slot, so loaded manifests stay packed at the front
			// in input order. For example, paths A, missing B, C leave slots 0 and 1 holding A and
			// C.
			int numLoaded = 0;
			for (int i = 0; i < manifestPaths.Length; i++)
			{
				AssetBundleManifest loaded = AssetBundleManifest.DeserializeFromDisk(manifestPaths[i]);
				if (loaded != null)
				{
					m_assetBundleManifests[numLoaded++] = loaded;
				}
			}

			// overcounted due to skipping failures, compact to fit
			if (numLoaded != m_assetBundleManifests.Length)
			{
				AssetBundleManifest[] compacted = new AssetBundleManifest[numLoaded];
				for (int i = 0; i < numLoaded; i++)
				{
					compacted[i] = m_assetBundleManifests[i];
				}

				m_assetBundleManifests = compacted;
			}

			// An empty database is still built, and every later lookup on it finds nothing.
			if (numLoaded == 0)
			{
				Debug.LogError("No manifest files loaded!");
			}
		}

		public AssetLocation GetLocation(AssetID assetID)
		{
			// location stays default when no manifest holds the ID. The default has null strings,
			// so IsValid reports false below.
			AssetLocation location = default;
			for (int i = 0; i < m_assetBundleManifests.Length; i++)
			{
				// TryGetValue overwrites location with default on a miss, so only a hit leaves it
				// set when the loop breaks.
				if (m_assetBundleManifests[i].m_assetToLocationMap.TryGetValue(assetID, out location))
				{
					break;
				}
			}

			if (!location.IsValid())
			{
				Debug.LogError($"Asset {assetID} was not registered in the asset bundle database!");
			}

			return location;
		}

		public AssetID[] GetAllAssetIDs()
		{
			List<AssetID> ids = new List<AssetID>();
			for (int i = 0; i < m_assetBundleManifests.Length; i++)
			{
				// Keys from different manifests are appended as they are, so an ID present in two
				// manifests appears twice.
				ids.AddRange(m_assetBundleManifests[i].m_assetToLocationMap.Keys);
			}

			return ids.ToArray();
		}

		public Dictionary<string, string> GetAllBundleNamesAndPaths()
		{
			Dictionary<string, string> bundles = new Dictionary<string, string>();
			for (int i = 0; i < m_assetBundleManifests.Length; i++)
			{
				string manifestBundlesDirectory = m_assetBundleManifests[i].GetAbsoluteBundlesDirectory();
				foreach (AssetLocation location in m_assetBundleManifests[i].m_assetToLocationMap.Values)
				{
					// The first manifest to name a bundle fixes its path, and later manifests
					// naming the same bundle are ignored.
					if (!bundles.ContainsKey(location.m_bundleName))
					{
						bundles.Add(location.m_bundleName, Path.Combine(manifestBundlesDirectory, location.m_bundleName));
					}
				}

				// Dependency keys and values are registered too, so a bundle that appears only as
				// a dependency still gets a path.
				foreach (KeyValuePair<string, string[]> dependenciesList in m_assetBundleManifests[i].m_bundleDependenciesMap)
				{
					if (!bundles.ContainsKey(dependenciesList.Key))
					{
						bundles.Add(dependenciesList.Key, Path.Combine(manifestBundlesDirectory, dependenciesList.Key));
					}

					for (int j = 0; j < dependenciesList.Value.Length; j++)
					{
						if (!bundles.ContainsKey(dependenciesList.Value[j]))
						{
							bundles.Add(dependenciesList.Value[j], Path.Combine(manifestBundlesDirectory, dependenciesList.Value[j]));
						}
					}
				}
			}

			return bundles;
		}

		public string[] GetAllDependencies(string bundleName)
		{
			// The set drops duplicates when several manifests list the same dependency. The result
			// excludes the bundle itself, and its order follows set enumeration, not input order.
			HashSet<string> dependencies = new HashSet<string>();
			for (int i = 0; i < m_assetBundleManifests.Length; i++)
			{
				if (m_assetBundleManifests[i].m_bundleDependenciesMap.TryGetValue(bundleName, out string[] deps))
				{
					dependencies.UnionWith(deps);
				}
			}

			string[] result = new string[dependencies.Count];
			dependencies.CopyTo(result);
			return result;
		}
	}
}
