/*
 * Enter blocks on a monitor and returns a Releaser that exits it on Dispose; because Monitor is
 * reentrant, one thread may nest Enter calls, each needing its own Dispose.
 */
using System;
using System.Threading;

namespace Dratavo.Common.Threading
{
    /// <summary>
    /// A named lock, held from Enter until the returned object is disposed:
    /// <c>using (_lock.Enter()) { … }</c>.
    /// </summary>
    public class SmartLock
    {
        private readonly object _sync = new object();

        public SmartLock(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IDisposable Enter()
        {
            Monitor.Enter(_sync);
            return new Releaser(_sync);
        }

        public override string ToString() => Name;

        private sealed class Releaser : IDisposable
        {
            private object _sync;

            public Releaser(object sync)
            {
                _sync = sync;
            }

            public void Dispose()
            {
                // Swapping the field to null turns a second Dispose into a no-op; Dispose must run
                // on the entering thread, as Monitor.Exit elsewhere throws.
                var sync = Interlocked.Exchange(ref _sync, null);
                if (sync != null)
                    Monitor.Exit(sync);
            }
        }
    }
}
