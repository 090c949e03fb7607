// Stand-in for Unity's main-thread synchronization context (engine host): awaits resume on the main thread at the end of a later frame.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Host
{
    public sealed partial class MainThreadContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback call, object state)> queue = new Queue<(SendOrPostCallback, object)>();
        readonly ManualResetEventSlim postedFromOtherThread = new ManualResetEventSlim(false);
        readonly int mainThread = Environment.CurrentManagedThreadId;
        bool closed;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                if (closed) return;
                queue.Enqueue((d, state));
            }
            if (Environment.CurrentManagedThreadId != mainThread) postedFromOtherThread.Set();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the continuations queued at this moment; those they queue wait for the next frame.</summary>
        internal void RunPending()
        {
            int n;
            lock (queue) n = queue.Count;
            for (int i = 0; i < n; i++)
            {
                (SendOrPostCallback call, object state) item;
                lock (queue)
                {
                    if (closed || queue.Count == 0) return;
                    item = queue.Dequeue();
                }
                try { item.call(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Waits up to the timeout, returning early when another thread posts (e.g. a finished Task.Delay).</summary>
        internal void WaitForPost(TimeSpan timeout)
        {
            postedFromOtherThread.Wait(timeout);
            postedFromOtherThread.Reset();
        }

        /// <summary>A new boot: continuations of the previous game are dropped.</summary>
        internal void Close()
        {
            lock (queue) { closed = true; queue.Clear(); }
        }
    }
}
