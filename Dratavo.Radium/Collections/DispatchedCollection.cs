using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace Dratavo.Radium.Collections
{
    /// <summary>
    /// A list whose contents are repeated in Dispatched, an observable copy that changes on the
    /// thread the list was made on (the UI's, when it has one), so that views can follow it there.
    /// Each change hands the copy the list as it is then; a copy older than the one shown is dropped.
    /// </summary>
    public class DispatchedCollection<T> : Collection<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private long _version;
        private long _shownVersion;

        public ObservableCollection<T> Dispatched { get; } = new ObservableCollection<T>();

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Dispatch();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Dispatch();
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            Dispatch();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Dispatch();
        }

        private void Dispatch()
        {
            var items = this.ToList();
            var version = Interlocked.Increment(ref _version);
            Action show = () =>
            {
                lock (Dispatched)
                {
                    if (version < _shownVersion)
                        return;
                    _shownVersion = version;
                    Dispatched.Clear();
                    foreach (var item in items)
                        Dispatched.Add(item);
                }
            };

            if (_context == null)
                show();
            else
                _context.Post(_ => show(), null);
        }
    }
}
