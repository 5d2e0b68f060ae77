using System.Collections.ObjectModel;

namespace Core
{
    /// <summary>
    /// A bindable list: an ObservableCollection that a collection expression ('= []') can create.
    /// </summary>
    public class ObservableList<T> : ObservableCollection<T>
    {
        public ObservableList()
        {
        }

        public ObservableList(IEnumerable<T> items) : base(items ?? Enumerable.Empty<T>())
        {
        }
    }
}
