using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ServerManagerWindowsLibrary.LiveCharts.Helpers
{
    /// <summary>
    /// Defines a collection that fires notifications once its items are changed.
    /// </summary>
    /// <seealso cref="System.Collections.IList" />
    public interface INoisyCollection : IList, INotifyPropertyChanged, INotifyCollectionChanged
    {
        /// <summary>
        /// Occurs when collection item changed.
        /// </summary>
        event NoisyCollectionCollectionChanged<object> NoisyCollectionChanged;

        /// <summary>
        /// Adds the specified items to the collection.
        /// </summary>
        void AddRange(IEnumerable<object> items);

        /// <summary>
        /// Inserts the specified items at the given index.
        /// </summary>
        void InsertRange(int index, IEnumerable<object> collection);
    }
}
