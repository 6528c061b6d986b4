using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Dratavo.Radium.Collections
{
    /// <summary>
    /// A list whose changes are repeated in Dispatched, an observable copy that changes on the
    /// thread the list was made on (the UI's, when it has one), so that views can follow it there.
    /// </summary>
    public class DispatchedCollection<T> : Collection<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public ObservableCollection<T> Dispatched { get; } = new ObservableCollection<T>();

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Dispatch(() => Dispatched.Insert(index, item));
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Dispatch(() => Dispatched.RemoveAt(index));
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            Dispatch(() => Dispatched[index] = item);
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Dispatch(() => Dispatched.Clear());
        }

        private void Dispatch(Action change)
        {
            if (_context == null)
                change();
            else
                _context.Post(_ => change(), null);
        }
    }
}
