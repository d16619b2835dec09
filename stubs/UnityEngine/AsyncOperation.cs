// Stand-in for the Unity engine, which does not run here: its async operations. An operation
// completes once, in a later frame or at once when forced, and raises completed in a frame.
using System;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private Action<AsyncOperation> m_completed;
        private bool m_raised;

        public bool isDone { get; private set; }
        public float progress { get; protected set; }
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>
        /// A handler added after completed was raised runs at once.
        /// </summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_raised)
                {
                    value(this);
                }
                else
                {
                    m_completed += value;
                }
            }
            remove { m_completed -= value; }
        }

        internal AsyncOperation()
        {
            Engine.Schedule(this);
        }

        /// <summary>
        /// One frame's work; true once the operation is done.
        /// </summary>
        internal virtual bool Step()
        {
            Complete();
            return true;
        }

        /// <summary>
        /// Does the work at once; reading a request's result forces this, and completed is still
        /// raised in the operation's frame.
        /// </summary>
        internal void Finish()
        {
            if (isDone)
            {
                return;
            }
            isDone = true;
            Execute();
            progress = 1f;
        }

        internal void Complete()
        {
            if (m_raised)
            {
                return;
            }
            Finish();
            m_raised = true;
            Action<AsyncOperation> handlers = m_completed;
            m_completed = null;
            handlers?.Invoke(this);
        }

        protected virtual void Execute()
        {
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly string m_path;
        private AssetBundle m_assetBundle;

        internal AssetBundleCreateRequest(string path)
        {
            m_path = path;
        }

        public AssetBundle assetBundle
        {
            get
            {
                Finish();
                return m_assetBundle;
            }
        }

        protected override void Execute()
        {
            m_assetBundle = AssetBundle.LoadFromFile(m_path);
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        private readonly AssetBundle m_bundle;
        private readonly string m_path;
        private Object m_asset;

        internal AssetBundleRequest(AssetBundle bundle, string path)
        {
            m_bundle = bundle;
            m_path = path;
        }

        public Object asset
        {
            get
            {
                Finish();
                return m_asset;
            }
        }

        protected override void Execute()
        {
            m_asset = m_bundle.LoadAsset(m_path);
        }
    }

    public class AssetBundleUnloadOperation : AsyncOperation
    {
        private readonly AssetBundle m_bundle;
        private readonly bool m_unloadAllLoadedObjects;

        internal AssetBundleUnloadOperation(AssetBundle bundle, bool unloadAllLoadedObjects)
        {
            m_bundle = bundle;
            m_unloadAllLoadedObjects = unloadAllLoadedObjects;
        }

        public void WaitForCompletion()
        {
            Complete();
        }

        protected override void Execute()
        {
            m_bundle.Unload(m_unloadAllLoadedObjects);
        }
    }
}
