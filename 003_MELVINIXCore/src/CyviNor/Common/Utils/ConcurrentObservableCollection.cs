using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace CyviNor.Common.Utils
{
    /// <summary>
    /// An observable collection that may be changed from any thread: changes run under a lock, on the thread (synchronization context)
    /// the collection was created on when it has one (the UI thread for bound collections), so that bindings see them there;
    /// enumeration walks a copy taken under the lock.
    /// </summary>
    public class ConcurrentObservableCollection<T> : ObservableCollection<T>, IEnumerable<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        /// <summary>
        /// The lock taken by every change and by enumeration.
        /// </summary>
        protected object SyncRoot { get; } = new object();

        /// <summary>
        /// Enumerates a copy of the items taken under the lock.
        /// </summary>
        public new IEnumerator<T> GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected override void InsertItem(int index, T item)
        {
            Execute(() => base.InsertItem(index, item));
        }

        protected override void RemoveItem(int index)
        {
            Execute(() => base.RemoveItem(index));
        }

        /// <summary>
        /// Adds the item at the end, taking the count under the same lock as the insertion.
        /// </summary>
        public new void Add(T item)
        {
            Execute(() => base.InsertItem(Items.Count, item));
        }

        /// <summary>
        /// Removes the item, finding its index under the same lock as the removal.
        /// </summary>
        public new bool Remove(T item)
        {
            var removed = false;
            Execute(() =>
            {
                var index = Items.IndexOf(item);
                if (index >= 0)
                {
                    base.RemoveItem(index);
                    removed = true;
                }
            });
            return removed;
        }

        protected override void SetItem(int index, T item)
        {
            Execute(() => base.SetItem(index, item));
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            Execute(() => base.MoveItem(oldIndex, newIndex));
        }

        protected override void ClearItems()
        {
            Execute(() => base.ClearItems());
        }

        /// <summary>
        /// Runs the change under the lock, on the collection's own thread when it has one and the caller is elsewhere.
        /// </summary>
        protected void Execute(Action change)
        {
            if (_context == null || _context == SynchronizationContext.Current)
            {
                lock (SyncRoot)
                {
                    change();
                }

                return;
            }

            Exception failure = null;
            _context.Send(_ =>
            {
                try
                {
                    lock (SyncRoot)
                    {
                        change();
                    }
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            }, null);

            if (failure != null)
            {
                throw failure;
            }
        }

        private List<T> Snapshot()
        {
            lock (SyncRoot)
            {
                return new List<T>(Items);
            }
        }
    }
}
