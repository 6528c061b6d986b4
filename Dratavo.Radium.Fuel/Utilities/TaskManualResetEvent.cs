/*
 * Lets many callers share one pending task that a single trigger starts and a single SetComplete
 * finishes. The generic class holds a TaskCompletionSource that starts out already complete.
 * Trigger swaps in a fresh source and runs the start action only when the current source is
 * complete; otherwise it returns the pending task. SetComplete finishes that task once. The
 * non-generic class wraps the generic one over object with a null result.
 */
using Dratavo.Common.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dratavo.Radium.Fuel.Utilities
{
    public class TaskManualResetEvent
    {
        private readonly TaskManualResetEvent<object> _source = new TaskManualResetEvent<object>();

        public Task Task => _source.Task;

        public Task Trigger(Action action)
        {
            return _source.Trigger(action);
        }

        public bool SetComplete()
        {
            return _source.SetComplete(null);
        }
    }

    // Like a ManualResetEvent, but can be reset to reuse C#5 style semantics
    // Watch out for TOCTOU bugs
    public class TaskManualResetEvent<T>
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Starts already completed, so the first Trigger always runs its action.
        /// </summary>
        private TaskCompletionSource<T> _completionSource = SourceFromResult(default(T));

        public Task<T> Task => _completionSource.Task;
        public bool IsComplete => Task.IsCompleted;

        // This is actually pretty clumsy. if we don't lock the _completionSource between if and invoke
        // Threads A & B could run the action only once, and both use same source
        // We could also lock in the caller method, but that'd be nasty and possibly fail closed
        public Task<T> Trigger(Action action)
        {
            lock (_lock) // TOCTOU if outside the lock
            {
                // Only a caller that finds the task complete replaces the source and runs the
                // action; later callers receive the same pending task until SetComplete.
                if (IsComplete)
                {
                    _completionSource = new TaskCompletionSource<T>();
                    // The new source is installed before the action runs, so an action that
                    // completes synchronously completes the very task this call returns.
                    action.Invoke(); // Shouldn't do anything funny with complete flag, would need reentrant lock
                }
                return Task;
            }
        }

        public bool SetComplete(T result)
        {
            lock (_lock)
            {
                if (IsComplete)
                    return false; // Already actioned by another thread

                _completionSource.SetResult(result);

                return true;
            }
        }

        /// <summary>
        /// Returns default(T) on timeout, which the caller cannot tell apart from a completed
        /// result equal to default(T); the task stays pending for other callers.
        /// </summary>
        public T TriggerAndWait(Action action, TimeSpan timeout)
        {
            Task<T> task = Trigger(action);
            if (!task.Wait(timeout))
                return default(T);

            return task.Result;
        }

        public static TaskCompletionSource<T> SourceFromResult(T value)
        {
            var source = new TaskCompletionSource<T>();
            source.SetResult(value);
            return source;
        }
    }
}
