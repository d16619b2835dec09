/*
 * Base class wrapping a Unity AsyncOperation so that one completion handler can be attached at any
 * time. OnCompleted records that the operation finished. SetCompletedHandler then invokes a late
 * handler immediately instead of waiting for an event that has already fired. Subclasses supply
 * WaitForCompletion.
 */
using System;
using UnityEngine;

namespace SoftReferenceableAssets {
    internal abstract class AsyncOperationWrapper {
        public delegate void CompletedHandler(AsyncOperation request);

        protected const double c_MaxBlockTime = 5d;

        protected static bool s_loadingTimedOut = false;

        protected readonly AsyncOperation m_operation;
        private CompletedHandler m_completedHandler;

        protected bool m_hasInvoked;

        public float Progress {
            get {
                return m_operation.progress;
            }
        }

        public AsyncOperationWrapper(AsyncOperation operation) {
            m_operation = operation;
            // Subscribing in the constructor catches completion even before any handler is set.
            operation.completed += OnCompleted;
        }

        /// <summary>
        /// Blocks and waits until load is complete
        /// </summary>
        public abstract void WaitForCompletion();
        
        public void SetCompletedHandler(CompletedHandler handlerCallback) {
            // Invoke Handle directly if completed and necessary.
            if (m_hasInvoked) {
                if (handlerCallback != null) {
                    handlerCallback.Invoke(m_operation);
                }
            } else {
                // Only one handler is kept, so setting another replaces the first.
                m_completedHandler = handlerCallback;
            }
        }

        protected void OnCompleted(AsyncOperation operation) {
            m_hasInvoked = true;

            m_completedHandler?.Invoke(m_operation);
        }
    }
}
