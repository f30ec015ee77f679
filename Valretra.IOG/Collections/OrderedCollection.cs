/*
 * Presents one node as a list of item ids sorted by their ordering keys. Each member rereads the
 * node from the workspace's current snapshot, so uncommitted changes show at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Valretra.IOG.Ordering;
using Valretra.IOG.Services.Facade;

namespace Valretra.IOG.Collections
{
    /// <summary>
    /// Ordered collection kept as one node that maps each item's ordering key to the item's id.
    /// </summary>
    class OrderedCollection<T> : IOrderedCollection<T>, INode
    {
        readonly Workspace workspace;

        public OrderedCollection(Workspace workspace, Guid id)
        {
            this.workspace = workspace;
            Id = id;
        }

        public Guid Id { get; }

        public int Count => workspace.NodeOf(Id).Count;

        public void Add(T item)
        {
            var node = workspace.NodeOf(Id);
            // Sorted keys make Last() the largest key, which seeds the next one; an empty node
            // seeds 0, and keys must be boxed longs for the cast.
            workspace.Set(Id, SequentialIdGenerator.NewSequentialId(node.IsEmpty ? 0 : (long)node.Keys.Last()), item);
        }

        public bool Remove(T item)
        {
            var itemId = ((INode)item).Id;
            foreach (var pair in workspace.NodeOf(Id))
            {
                // Only the first entry holding the item's id is removed; the null value makes
                // Apply delete that key.
                if (!itemId.Equals(pair.Value)) continue;
                workspace.Set(Id, pair.Key, null);
                return true;
            }
            return false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return workspace.NodeOf(Id).Values.Select(id => (T)workspace.Wrap(typeof(T), (Guid)id)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
