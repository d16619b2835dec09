using UnityEngine;

namespace SoftReferenceableAssets {
    internal class AssetBundleCreateRequestWrapper : AsyncOperationWrapper {
        public AssetBundle AssetBundle {
            get {
                return (m_operation as AssetBundleCreateRequest).assetBundle;
            }
        }

        public AssetBundleCreateRequestWrapper(AssetBundleCreateRequest createRequest) : base(createRequest) {
        }

        public override void WaitForCompletion() {
            // Reading the bundle blocks until the request has finished, whether or not it loaded.
            _ = AssetBundle;
            if (m_hasInvoked == false) {
                // Unsubscribed first so Unity's own completed event cannot run the handler a
                // second time.
                m_operation.completed -= OnCompleted;
                OnCompleted(m_operation);
            }
        }
    }
}
