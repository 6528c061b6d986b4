using System;
using System.Threading;
using System.Threading.Tasks;
using Dratavo.Logging;

namespace Dratavo.Common.Extensions
{
    /// <summary>
    /// Work run on the thread pool whose failure is logged rather than left unobserved: a failed
    /// action's task completes, and a failed function's gives default(T).
    /// </summary>
    public static class TaskEx
    {
        private static readonly LogCategory Log = new LogCategory("TaskEx");

        public static Task CompletedTask => Task.FromResult<object>(null);

        public static Task<T> FromResult<T>(T value) => Task.FromResult(value);

        public static Task TryRun(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            });
        }

        public static Task<T> TryRun<T>(Func<T> func)
        {
            return Task.Run(() =>
            {
                try
                {
                    return func();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    return default(T);
                }
            });
        }

        /// <summary>Calls callback with state once the delay has passed.</summary>
        public static void Delay(TimeSpan delay, Action<object> callback, object state = null)
        {
            Task.Delay(delay).ContinueWith(t => callback(state));
        }

        public static void Delay(int milliseconds, Action<object> callback, object state = null)
        {
            Delay(TimeSpan.FromMilliseconds(milliseconds), callback, state);
        }
    }
}
