/*
 * Extends ObservableCollection with list-style search and batch edits that change the inner Items
 * list directly, so that a batch raises one Reset instead of one notification per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Core
{
    /// <summary>
    /// An ObservableCollection with the List-style helpers the pages use (Find, FindAll, AddRange,
    /// RemoveAll). AddRange and RemoveAll raise a single Reset instead of one event per item.
    /// </summary>
    public class ZenObservableCollection<T> : ObservableCollection<T>
    {
        public ZenObservableCollection()
        {
        }

        /// <summary>
        /// A null sequence gives an empty collection instead of the ArgumentNullException that
        /// ObservableCollection's constructor throws.
        /// </summary>
        public ZenObservableCollection(IEnumerable<T> items) : base(items ?? Enumerable.Empty<T>())
        {
        }

        public T Find(Predicate<T> match)
        {
            foreach (var item in Items)
            {
                if (match(item))
                {
                    return item;
                }
            }
            return default;
        }

        public List<T> FindAll(Predicate<T> match)
        {
            var found = new List<T>();
            foreach (var item in Items)
            {
                if (match(item))
                {
                    found.Add(item);
                }
            }
            return found;
        }

        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
            {
                return;
            }

            CheckReentrancy();
            var added = false;
            // ToList takes a snapshot of the input first, so passing this collection itself, or a
            // query over it, doesn't fail with the list being changed while it is enumerated.
            foreach (var item in items.ToList())
            {
                Items.Add(item);
                added = true;
            }

            if (added)
            {
                RaiseReset();
            }
        }

        public int RemoveAll(Predicate<T> match)
        {
            CheckReentrancy();
            var toRemove = Items.Where(i => match(i)).ToList();
            foreach (var item in toRemove)
            {
                Items.Remove(item);
            }

            if (toRemove.Count > 0)
            {
                RaiseReset();
            }
            return toRemove.Count;
        }

        private void RaiseReset()
        {
            // Because Items is changed directly, the base InsertItem and RemoveItem never run, so
            // their Count and Item[] notifications are raised here by hand. The Reset tells bound
            // views to reread the whole list.
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
