using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CyviNor.Common.Utils;

namespace UILib.Utils
{
    /// <summary>
    /// A <see cref="ConcurrentObservableCollection{T}"/> with bulk changes that raise a single reset notification.
    /// </summary>
    public class ConcurrentSmartCollection<T> : ConcurrentObservableCollection<T>
    {
        /// <summary>
        /// Adds the items at the end.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            List<T> added = items?.ToList() ?? new List<T>();
            if (added.Count == 0)
            {
                return;
            }

            Execute(() =>
            {
                CheckReentrancy();
                foreach (T item in added)
                {
                    Items.Add(item);
                }

                RaiseReset();
            });
        }

        /// <summary>
        /// Removes the first occurrence of each of the items; stops early once the token is cancelled.
        /// </summary>
        public void RemoveRange(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            List<T> removed = items?.ToList() ?? new List<T>();
            if (removed.Count == 0)
            {
                return;
            }

            Execute(() =>
            {
                CheckReentrancy();
                bool changed = false;
                foreach (T item in removed)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    changed |= Items.Remove(item);
                }

                if (changed)
                {
                    RaiseReset();
                }
            });
        }

        /// <summary>
        /// Replaces all the items with the given ones.
        /// </summary>
        public void Repopulate(IEnumerable<T> items)
        {
            List<T> replacement = items?.ToList() ?? new List<T>();
            Execute(() =>
            {
                CheckReentrancy();
                Items.Clear();
                foreach (T item in replacement)
                {
                    Items.Add(item);
                }

                RaiseReset();
            });
        }

        /// <summary>
        /// Tells the bound views to redraw every item (the items stay as they are).
        /// </summary>
        public void Reset()
        {
            Execute(RaiseReset);
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
