using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CampaignEditor.Helpers
{
    /// <summary>
    /// An ObservableCollection that adds or replaces many items with one Reset notification, so a
    /// bound grid redraws once instead of once per item.
    /// </summary>
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        public ObservableRangeCollection()
        {
        }

        public ObservableRangeCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        public void AddRange(IEnumerable<T> collection)
        {
            // Copied first: the caller may clear or reuse the source afterwards.
            var items = collection.ToList();
            foreach (var item in items)
                Items.Add(item);
            RaiseReset();
        }

        public void ReplaceRange(IEnumerable<T> collection)
        {
            var items = collection.ToList();
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            RaiseReset();
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
