/*
 * Runtime implementation of IAssetLoader built on asset bundles. Construction does engine work on
 * the calling thread, then builds the bundle and asset loader tables on a BackgroundWorker. Until
 * that finishes, reference, async-load, release and callback requests are queued and replayed in
 * call order by OnInitCompleted, while blocking calls such as Load, SwapLoad and GetPath first
 * wait on the done event. Asset and bundle loaders are structs held in arrays and reached by ref
 * through index maps, so state changes land in the array slots. m_loadedScenes tracks scenes so
 * single-mode loads can release the ones loaded before.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SoftReferenceableAssets
{
	/// <summary>
	/// Records a call made before initialization so it can be replayed later. The callback field is
	/// set only for the AddCallback kind.
	/// </summary>
	internal struct AsyncAssetOperationDescriptor
	{
		public AssetID m_id;
		public AsyncAssetOperationType m_operationType;
		public LoadedHandler m_callback;

		public AsyncAssetOperationDescriptor(AssetID id, AsyncAssetOperationType operation)
		{
			m_id = id;
			m_operationType = operation;
			m_callback = null;

			// Rejecting AddCallback here means every queued AddCallback comes from the other
			// constructor and carries its callback.
			if (operation == AsyncAssetOperationType.AddCallback)
			{
				throw new ArgumentException($"The {AsyncAssetOperationType.AddCallback} operation must use the other constructor!");
			}
		}
		
		public AsyncAssetOperationDescriptor(AssetID id, LoadedHandler callback)
		{
			m_id = id;
			m_operationType = AsyncAssetOperationType.AddCallback;
			m_callback = callback;
		}
	}

	internal class AssetBundleLoader : IAssetLoader
	{
		public const string c_LogHeader = "AssetBundleLoader -";

		private BackgroundWorker m_asyncInitWorker;
		private AutoResetEvent m_asyncInitDoneEvent;
		private List<AsyncAssetOperationDescriptor> m_asyncInitCompletedOperations;

		private bool m_isTerminated;

		/// <summary>
		/// Set in InitializeEngineSide. The struct loaders reach the tables through this static, so
		/// only the most recently constructed instance is reachable.
		/// </summary>
		internal static AssetBundleLoader Instance { get; set; }
		private bool Initialized { get; set; }
		/// <summary>
		/// True from worker creation until OnInitCompleted clears the worker.
		/// </summary>
		private bool Initializing => m_asyncInitWorker != null;

		private AssetBundleLoaderUpdater m_updaterObject;

		/// <summary>
		/// The index maps below point into these arrays. The loaders are structs, so callers take
		/// refs into the slots rather than working on copies.
		/// </summary>
		internal BundleLoader[] m_bundleLoaders;
		internal AssetLoader[] m_assetLoaders;

		internal Dictionary<string, int> m_bundleNameToLoaderIndex;
		internal Dictionary<AssetID, int> m_assetIDToLoaderIndex;
		private Dictionary<string, AssetID> m_sceneNameToAssetID;

		internal List<AssetID> m_loadedScenes;

		public AssetBundleLoader(bool allAssetsLoadable, string[] extraManifestPaths)
		{
			InitializeAsync(allAssetsLoadable, extraManifestPaths);
		}

		private void InitializeAsync(bool allAssetsLoadable, string[] extraManifestPaths)
		{
			// Engine setup runs first on the calling thread because Instance and the cached build
			// directory must exist before the worker uses them.
			InitializeEngineSide();

			m_asyncInitWorker = new BackgroundWorker();
			m_asyncInitDoneEvent = new AutoResetEvent(false);
			m_asyncInitCompletedOperations = new List<AsyncAssetOperationDescriptor>();

			m_asyncInitWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
			{
				try
				{
					InitializeDataSide(allAssetsLoadable, extraManifestPaths);
				}
				finally
				{
					// Signalled in finally so a waiting thread is released even when setup throws.
					m_asyncInitDoneEvent.Set();
				}
			};

			// Initialization may already have been finished by WaitForInitializationToComplete;
			// OnInitCompleted then returns early on this second call.
			m_asyncInitWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
			{
				if (e.Error != null)
				{
					Debug.LogError($"{c_LogHeader} Setup failed: {e.Error}");
				}
				OnInitCompleted();
			};

			m_asyncInitWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Blocking path that lets synchronous callers use the tables at once. It then runs
		/// OnInitCompleted itself, so queued operations replay before the caller proceeds. After
		/// that the worker is null and later calls return immediately.
		/// </summary>
		private void WaitForInitializationToComplete()
		{
			if (m_asyncInitWorker == null)
			{
				return;
			}

			m_asyncInitDoneEvent.WaitOne();
			OnInitCompleted();
		}

		public void IncrementReferenceCounter(AssetID assetID)
		{
			if (!Initialized)
			{
				// Queued while the worker builds the tables and replayed by OnInitCompleted.
				m_asyncInitCompletedOperations.Add(new AsyncAssetOperationDescriptor(assetID, AsyncAssetOperationType.IncrementReferenceCounter));
				return;
			}

			GetLoader(assetID).HoldReference();
		}

		public LoadResult Load(AssetID assetID)
		{
			WaitForInitializationToComplete();

			// The ref keeps reference-count and load-state changes in the array slot instead of a
			// copy.
			ref AssetLoader loader = ref GetLoader(assetID);
			// The hold comes before Load so the asset's bundles gain their references before they
			// are loaded.
			loader.HoldReference();
			loader.Load();

			if (loader.LoadStatus != LoadStatus.Loaded)
			{
				return LoadResult.Failed;
			}

			return LoadResult.Succeeded;
		}

		public LoadResult SwapLoad(AssetID assetIDToLoad, AssetID assetIDToUnload)
		{
			return SwapLoad(new AssetID[] { assetIDToLoad }, new AssetID[] { assetIDToUnload });
		}

		public LoadResult SwapLoad(AssetID assetIDToLoad, AssetID[] assetIDsToUnload)
		{
			return SwapLoad(new AssetID[] { assetIDToLoad }, assetIDsToUnload);
		}

		public LoadResult SwapLoad(AssetID[] assetIDsToLoad, AssetID[] assetIDsToUnload)
		{
			WaitForInitializationToComplete();

			// All new references are taken before any release. A bundle shared by an asset being
			// loaded and one being unloaded therefore never drops to zero, and is not unloaded and
			// reloaded.
			foreach (AssetID assetIDToLoad in assetIDsToLoad)
			{
				GetLoader(assetIDToLoad).HoldReference();
			}

			foreach (AssetID assetIDToUnload in assetIDsToUnload)
			{
				ref AssetLoader loader = ref GetLoader(assetIDToUnload);
				loader.Release();

				// Unload here is synchronous. Assets still referenced elsewhere only lose one
				// reference.
				if (loader.ReferenceCount <= 0)
				{
					loader.Unload();
				}
			}

			// Any single failed load makes the whole result Failed, but the remaining loads still
			// run.
			LoadResult result = LoadResult.Succeeded;
			foreach (AssetID assetIDToLoad in assetIDsToLoad)
			{
				ref AssetLoader loader = ref GetLoader(assetIDToLoad);
				loader.Load();

				if (loader.LoadStatus != LoadStatus.Loaded)
				{
					result = LoadResult.Failed;
				}
			}

			return result;
		}

		public void LoadAsync(AssetID assetID)
		{
			if (!Initialized)
			{
				m_asyncInitCompletedOperations.Add(new AsyncAssetOperationDescriptor(assetID, AsyncAssetOperationType.LoadAsync));
				return;
			}

			ref AssetLoader loader = ref GetLoader(assetID);
			loader.HoldReference();
			loader.LoadAsync();
		}

		public void CallbackWhenLoaded(AssetID assetID, LoadedHandler callback)
		{
			if (!Initialized)
			{
				m_asyncInitCompletedOperations.Add(new AsyncAssetOperationDescriptor(assetID, callback));
				return;
			}

			GetLoader(assetID).AddLoadedCallback(callback);
		}

		public void WaitForLoadToComplete(AssetID assetID)
		{
			WaitForInitializationToComplete();

			// Loading means an async load is in flight, and the synchronous Load forces it to
			// finish now.
			if (GetLoader(assetID).LoadStatus == LoadStatus.Loading)
			{
				GetLoader(assetID).Load();
			}
		}

		public void Release(AssetID assetID)
		{
			if (!Initialized)
			{
				m_asyncInitCompletedOperations.Add(new AsyncAssetOperationDescriptor(assetID, AsyncAssetOperationType.Release));
				return;
			}

			ref AssetLoader loader = ref GetLoader(assetID);
			loader.Release();

			// The asset unloads asynchronously once the last holder lets go.
			if (loader.ReferenceCount <= 0)
			{
				loader.UnloadAsync();
			}
		}

		public bool IsAvailable(AssetID assetID)
		{
			// The tables don't exist yet, so every ID is reported as available during
			// initialization.
			if (Initializing)
			{
				return true;
			}

			return m_assetIDToLoaderIndex.ContainsKey(assetID);
		}

		public bool IsLoading(AssetID assetID)
		{
			if (!Initialized)
			{
				if (m_asyncInitCompletedOperations == null)
				{
					return false;
				}

				// The queue is scanned: increments and async loads count up, releases count down.
				// For example, LoadAsync followed by Release for the same ID nets zero and reports
				// not loading.
				uint count = 0;
				for (int i = 0; i < m_asyncInitCompletedOperations.Count; i++)
				{
					if (m_asyncInitCompletedOperations[i].m_id != assetID)
					{
						continue;
					}

					switch (m_asyncInitCompletedOperations[i].m_operationType)
					{
						case AsyncAssetOperationType.IncrementReferenceCounter:
						case AsyncAssetOperationType.LoadAsync:
						{
							++count;
							break;
						}
						case AsyncAssetOperationType.Release:
						{
							--count;
							break;
						}
					}
				}

				return count != 0;
			}

			return GetLoader(assetID).LoadStatus == LoadStatus.Loading;
		}

		public bool IsLoaded(AssetID assetID)
		{
			// Before initialization nothing can be loaded yet, so this returns false without
			// waiting, as Get and GetProgress return null and zero.
			if (!Initialized)
			{
				return false;
			}

			return GetLoader(assetID).LoadStatus == LoadStatus.Loaded;
		}

		public T Get<T>(AssetID assetID) where T : UnityEngine.Object
		{
			if (!Initialized)
			{
				return null;
			}

			return GetLoader(assetID).Asset as T;
		}

		public string GetPath(AssetID assetID)
		{
			WaitForInitializationToComplete();

			return GetLoader(assetID).m_assetPathInBundle;
		}

		public float GetProgress(AssetID assetID)
		{
			if (!Initialized)
			{
				return 0.0f;
			}

			return GetLoader(assetID).Progress;
		}

		internal string GetScenePath(AssetID assetID)
		{
			return GetLoader(assetID).ScenePath;
		}

		public void LoadScene(AssetID assetID, SceneManagement.LoadSceneMode mode)
		{
			WaitForInitializationToComplete();

			// Single mode defers the work to the end of the frame through the updater. The new
			// scene's bundles are held before earlier scenes are released, and the list is then
			// replaced by this scene alone. Additive mode loads immediately and appends.
			if (mode == SceneManagement.LoadSceneMode.Single)
			{
				m_updaterObject.CallAtEndOfFrame(() =>
												{
													Runtime.Loader.SwapLoad(assetID, m_loadedScenes.ToArray());
													m_loadedScenes.Clear();
													m_loadedScenes.Add(assetID);
													// The cast converts by underlying value, so the
													// library's LoadSceneMode values must match Unity's.
													SceneManager.LoadScene(GetScenePath(assetID), (UnityEngine.SceneManagement.LoadSceneMode)mode);
												});
			}
			else
			{
				Runtime.Loader.Load(assetID);
				m_loadedScenes.Add(assetID);
				SceneManager.LoadScene(GetScenePath(assetID), (UnityEngine.SceneManagement.LoadSceneMode)mode);
			}
		}

		public void LoadScene(string sceneName, SceneManagement.LoadSceneMode mode)
		{
			LoadScene(GetSceneByName(sceneName), mode);
		}

		public SceneManagement.ILoadSceneAsyncOperation LoadSceneAsync(AssetID assetID, SceneManagement.LoadSceneMode mode)
		{
			// The operation starts its own async bundle load in its constructor.
			return new LoadSceneAsyncOperation(assetID, mode);
		}

		public SceneManagement.ILoadSceneAsyncOperation LoadSceneAsync(string sceneName, SceneManagement.LoadSceneMode mode)
		{
			return LoadSceneAsync(GetSceneByName(sceneName), mode);
		}

		private AssetID GetSceneByName(string sceneName)
		{
			WaitForInitializationToComplete();

			// Scene names are stored lower-cased, so lookups ignore case. An unknown name logs an
			// error and yields the default ID.
			if (!m_sceneNameToAssetID.TryGetValue(sceneName.ToLowerInvariant(), out var assetID))
			{
				Debug.LogError("Failed to get AssetID of scene by name!");
				return default;
			}

			return assetID;
		}

		public Dictionary<string, AssetID> GetAllAssetPathsMappedToAssetID()
		{
			WaitForInitializationToComplete();
			Dictionary<string, AssetID> assetPathsMappedToAssetID = new Dictionary<string, AssetID>();
			for (int i = 0; i < m_assetLoaders.Length; i++)
			{
				ref AssetLoader assetLoader = ref m_assetLoaders[i];
				// Dictionary.Add throws if two assets share a path in their bundles.
				assetPathsMappedToAssetID.Add(assetLoader.m_assetPathInBundle, assetLoader.m_assetID);
			}

			return assetPathsMappedToAssetID;
		}

		private void OnInitCompleted()
		{
			// This guard makes the method idempotent, since both the worker completion event and
			// WaitForInitializationToComplete call it.
			if (Initialized)
			{
				return;
			}

			// Initialized is set before replay so the replayed public calls take their real paths
			// instead of queuing again.
			Initialized = true;
			m_asyncInitWorker = null;
			m_asyncInitDoneEvent.Dispose();
			m_asyncInitDoneEvent = null;
			if (m_asyncInitCompletedOperations != null)
			{
				List<AsyncAssetOperationDescriptor> completed = m_asyncInitCompletedOperations;
				// The queue is detached before replay. Afterwards IsLoading finds it null, but
				// Initialized is already true by then.
				m_asyncInitCompletedOperations = null;
				for (int i = 0; i < completed.Count; i++)
				{
					AsyncAssetOperationDescriptor descriptor = completed[i];
					switch (descriptor.m_operationType)
					{
						case AsyncAssetOperationType.IncrementReferenceCounter:
						{
							IncrementReferenceCounter(descriptor.m_id);
							break;
						}
						case AsyncAssetOperationType.LoadAsync:
						{
							LoadAsync(descriptor.m_id);
							break;
						}
						case AsyncAssetOperationType.Release:
						{
							Release(descriptor.m_id);
							break;
						}
						case AsyncAssetOperationType.AddCallback:
						{
							CallbackWhenLoaded(descriptor.m_id, descriptor.m_callback);
							break;
						}
					}
				}
			}
		}

		private void InitializeEngineSide()
		{
			// Instance is set before the worker starts because the AssetLoader constructor and
			// BundleLoader.SetDependencies read the tables through it.
			Instance = this;

			GameObject go = new GameObject("AssetBundleLoaderUpdater");
			// DontDestroyOnLoad keeps the updater alive across single-mode scene loads, which its
			// end-of-frame coroutines depend on.
			UnityEngine.Object.DontDestroyOnLoad(go);
			m_updaterObject = go.AddComponent<AssetBundleLoaderUpdater>();
			// Runs on the main thread before the worker starts, so that engine data is cached for
			// the background thread.
			Shared.PrecacheRuntimeDataForMultithreading();
		}

		private void InitializeDataSide(bool allAssetsLoadable, string[] extraManifestPaths)
		{
			List<string> manifestPaths = new List<string>();
			// The base manifest comes first so its entries win in the database. The extended
			// manifest and extra paths follow in that order.
			manifestPaths.Add(Path.Combine(Shared.GetBuildDirectory(), Shared.c_ManifestFileName));

			if (allAssetsLoadable)
			{
				manifestPaths.Add(Path.Combine(Shared.GetBuildDirectory(), Shared.c_ManifestExtendedFileName));
			}

			if (extraManifestPaths != null)
			{
				manifestPaths.AddRange(extraManifestPaths);
			}
			
			AssetBundleDatabase database = new AssetBundleDatabase(manifestPaths.ToArray());
			Dictionary<string, string> bundles = database.GetAllBundleNamesAndPaths();
			
			m_bundleLoaders = new BundleLoader[bundles.Count];
			m_bundleNameToLoaderIndex = new Dictionary<string, int>(m_bundleLoaders.Length);

			int bundlesCounter = 0;
			foreach (KeyValuePair<string, string> bundle in bundles)
			{
				m_bundleLoaders[bundlesCounter] = new BundleLoader(bundle.Key, bundle.Value);
				bundlesCounter++;
			}

			for (int i = 0; i < m_bundleLoaders.Length; i++)
			{
				// reverse lookup from bundle name to index used in loaders
				m_bundleNameToLoaderIndex.Add(m_bundleLoaders[i].m_bundleName, i);
			}

			for (int i = 0; i < m_bundleLoaders.Length; i++)
			{
				// Dependencies are set only after the name map is complete, because
				// SetDependencies turns names into indices through it.
				m_bundleLoaders[i].SetDependencies(database.GetAllDependencies(m_bundleLoaders[i].m_bundleName));
			}

			AssetID[] assetIDs = database.GetAllAssetIDs();
			m_assetLoaders = new AssetLoader[assetIDs.Length];
			m_assetIDToLoaderIndex = new Dictionary<AssetID, int>(m_assetLoaders.Length);
			m_sceneNameToAssetID = new Dictionary<string, AssetID>();

			for (int i = 0; i < m_assetLoaders.Length; i++)
			{
				// The AssetLoader constructor looks up its bundle index through Instance, so the
				// bundle tables must be built first.
				m_assetLoaders[i] = new AssetLoader(assetIDs[i], database.GetLocation(assetIDs[i]));

				// reverse lookup from AssetID to index used in loaders
				m_assetIDToLoaderIndex.Add(assetIDs[i], i);
				// Scenes are also indexed by lower-cased file name without extension, so a path
				// ending "Levels/Forest.unity" registers "forest". Add throws if two scenes share
				// a name.
				if (m_assetLoaders[i].m_assetPathInBundle.EndsWith(".unity"))
				{
					string sceneName = Shared.GetFileName(m_assetLoaders[i].m_assetPathInBundle, false);
					m_sceneNameToAssetID.Add(sceneName.ToLowerInvariant(), m_assetLoaders[i].m_assetID);
				}
			}

			m_loadedScenes = new List<AssetID>();
		}

		public string GetInternalStatusString()
		{
			return $"{c_LogHeader}\n" + "Profiling disabled";
		}

		internal static string GetDisplayString(AssetID assetID)
		{
			return Instance.GetLoader(assetID).m_assetPathInBundle;
		}

		private ref AssetLoader GetLoader(AssetID assetID)
		{
			// The dictionary indexer throws KeyNotFoundException for an ID that no manifest
			// listed.
			return ref m_assetLoaders[m_assetIDToLoaderIndex[assetID]];
		}
	}

	/// <summary>
	/// MonoBehaviour that exists only to run coroutines on the persistent updater object.
	/// </summary>
	public class AssetBundleLoaderUpdater : MonoBehaviour
	{
		public void CallAtEndOfFrame(Action fn)
		{
			StartCoroutine(CallAtEndOfFrameCoroutine(fn));
		}

		private System.Collections.IEnumerator CallAtEndOfFrameCoroutine(Action fn)
		{
			// WaitForEndOfFrame resumes after the current frame has rendered, so fn runs at the
			// end of the frame it was scheduled in.
			yield return new WaitForEndOfFrame();
			fn();
		}
	}
}
