using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace SoftReferenceableAssets {
    internal class AssetBundleRequestWrapper : AsyncOperationWrapper {
        public UnityEngine.Object Asset {
            get {
                return (m_operation as AssetBundleRequest).asset;
            }
        }

        public AssetBundleRequestWrapper(AssetBundleRequest createRequest) : base(createRequest) {
        }

        public override void WaitForCompletion() {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Polls instead of blocking, giving up after c_MaxBlockTime; for example a request
            // still pending after 5 seconds stops waiting and sets the shared timeout flag. A
            // finished request that found no asset ends the wait at once.
            while (Asset == null && m_operation.isDone == false) {
                if (stopwatch.Elapsed.TotalSeconds > c_MaxBlockTime) {
                    s_loadingTimedOut = true;
                    break;
                }
                Thread.Sleep(1);
            }
            if (m_hasInvoked == false) {
                // Unsubscribed first so the handler runs only once, here, rather than again from
                // Unity.
                m_operation.completed -= OnCompleted;
                OnCompleted(m_operation);
            }
        }
    }
}
