/*
 * Provides an awaitable auto-reset signal. WaitOne returns an already-completed task when the
 * signal is set, clearing it, and otherwise queues a pending task. Set completes the oldest queued
 * waiter, or stores the signal when nobody waits, so repeated Set calls with no waiters collapse
 * into one. Both methods guard their state by locking the waiter queue.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Communications.Client.ClientJob
{
    public class AsyncAutoResetEvent
    {
        private static readonly Task s_completed = Task.FromResult(true);

        private bool m_signaled;

        private readonly Queue<TaskCompletionSource<bool>> m_waits = new Queue<TaskCompletionSource<bool>>();

        public AsyncAutoResetEvent(bool b)
        {
            if (b)
            {
                Set();
            }
        }

        public Task WaitOne()
        {
            lock (m_waits)
            {
                if (m_signaled)
                {
                    m_signaled = false;
                    return s_completed;
                }
                else
                {
                    var tcs = new TaskCompletionSource<bool>();
                    m_waits.Enqueue(tcs);
                    return tcs.Task;
                }
            }
        }

        public void Set()
        {
            TaskCompletionSource<bool> toRelease = null;

            lock (m_waits)
            {
                if (m_waits.Count > 0)
                {
                    toRelease = m_waits.Dequeue();
                }              
                else if (!m_signaled)
                {
                    m_signaled = true;
                }
            }
            // The waiter is completed after the lock is released, so continuations that may run
            // synchronously on this thread do not run while the queue is locked.
            toRelease?.SetResult(true);
        }
    }
}
