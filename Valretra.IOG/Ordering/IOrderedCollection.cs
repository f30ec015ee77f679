using System.Collections.Generic;

namespace Valretra.IOG.Ordering
{
    /// <summary>
    /// Collection that keeps its items in the order in which they were added.
    /// </summary>
    public interface IOrderedCollection<T> : IEnumerable<T>
    {
        int Count { get; }

        void Add(T item);

        bool Remove(T item);
    }
}
