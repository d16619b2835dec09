// Stand-in for the Unity engine, which does not run here. Engine is the stand-in's own class, not
// Unity's: it plays the main thread and its frame loop.
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Queue<KeyValuePair<SendOrPostCallback, object>> s_posted = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        private static readonly List<AsyncOperation> s_operations = new List<AsyncOperation>();
        private static List<IEnumerator> s_endOfFrame = new List<IEnumerator>();

        /// <summary>
        /// Makes the calling thread the main thread: what is posted to it runs in the next frame.
        /// </summary>
        public static void Start()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
        }

        /// <summary>
        /// One frame: the posted callbacks, then the async operations started before this frame,
        /// then the coroutines waiting for the end of the frame.
        /// </summary>
        public static void RunFrame()
        {
            List<AsyncOperation> due = new List<AsyncOperation>(s_operations);
            KeyValuePair<SendOrPostCallback, object>[] posted;
            lock (s_posted)
            {
                posted = s_posted.ToArray();
                s_posted.Clear();
            }
            foreach (KeyValuePair<SendOrPostCallback, object> post in posted)
            {
                post.Key(post.Value);
            }
            foreach (AsyncOperation operation in due)
            {
                if (operation.Step())
                {
                    s_operations.Remove(operation);
                }
            }
            List<IEnumerator> waiting = s_endOfFrame;
            s_endOfFrame = new List<IEnumerator>();
            foreach (IEnumerator routine in waiting)
            {
                Resume(routine);
            }
        }

        internal static void Schedule(AsyncOperation operation)
        {
            s_operations.Add(operation);
        }

        /// <summary>
        /// Runs a coroutine to its next yield; whatever it yields resumes it at the end of a frame.
        /// </summary>
        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                s_endOfFrame.Add(routine);
            }
        }

        private class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (s_posted)
                {
                    s_posted.Enqueue(new KeyValuePair<SendOrPostCallback, object>(callback, state));
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
