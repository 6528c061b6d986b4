/*
 * Merges overlapping calls. CallOrJoin starts work through TaskEx.TryRun only when the previous
 * task has finished; otherwise it returns the task already running, so overlapping callers share
 * one run and, in the generic form, one result. Both forms start from a completed task, so the
 * first call always runs.
 */
using Dratavo.Common.Extensions;
using System;
using System.Threading.Tasks;

namespace Dratavo.Radium.Fuel.Utilities
{
    public class TaskBinder
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile so the Task property reads the latest task without taking the lock.
        /// </summary>
        private volatile Task _task = TaskEx.CompletedTask;

        public Task Task => _task;

        public Task CallOrJoin(Action action)
        {
            lock (_lock)
            {
                // The check and the replacement happen under one lock, so two callers cannot both
                // see a finished task and both start work.
                if (_task.IsCompleted)
                    _task = TaskEx.TryRun(action);

                return _task;
            }
        }
    }

    // Bind a task to a function callback, in future calls when binded task is incomplete it waits(and returns result) of that on-going call
    // Hard to explain
    // Do not use for anything other than cases where the return values are all equivalent
    public class TaskBinder<T>
    {
        private readonly object _lock = new object();
        private volatile Task<T> _task = TaskEx.FromResult(default(T));

        public Task<T> Task => _task;

        public Task<T> CallOrJoin(Func<T> func)
        {
            lock (_lock)
            {
                if (_task.IsCompleted)
                    _task = TaskEx.TryRun(func);

                return _task;
            }
        }
    }
}
