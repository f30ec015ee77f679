/*
 * Keeps the committed state of every node as one immutable snapshot and persists it as a chain of
 * records in key-value storage. Each record is an object array holding the previous record's key,
 * then (id, key, value) triples, and the storage entry under Guid.Empty names the newest record.
 * The constructor replays the chain oldest first, Commit appends one record per workspace commit,
 * and Cleanup collapses the chain into one record after dropping unreachable nodes. One lock
 * orders commits and cleanups.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Valretra.IOG.Storage;
using Node = System.Collections.Immutable.ImmutableSortedDictionary<object, object>;
using Snapshot = System.Collections.Immutable.ImmutableDictionary<System.Guid, System.Collections.Immutable.ImmutableSortedDictionary<object, object>>;

namespace Valretra.IOG
{
    /// <summary>
    /// The database: the last committed snapshot of all nodes, stored as a chain of commit records
    /// whose newest key is kept under Guid.Empty.
    /// </summary>
    public class Context
    {
        readonly IKeyValueStorage<Guid, object> storage;
        readonly object sync = new object();
        object head;
        internal Snapshot snapshot = Snapshot.Empty;

        public Context(Type rootEntityType, Type[] entityTypes, IKeyValueStorage<Guid, object> storage)
        {
            this.storage = storage;
            head = storage.Value(Guid.Empty);

            var records = new Stack<object[]>();
            // Walks from the newest record back to the one whose previous key is null; the stack
            // reverses the order so replay starts with the oldest. Empty storage gives a null head
            // and leaves the snapshot empty.
            for (var key = head; key != null; key = records.Peek()[0])
                records.Push((object[])storage.Value((Guid)key));
            while (records.Count > 0)
                snapshot = Apply(snapshot, records.Pop(), 1);
        }

        public Workspace<TDataType> OpenWorkspace<TDataType>(IsolationLevel isolationLevel)
        {
            return new Workspace<TDataType>(this);
        }

        /// <summary>
        /// Drops the nodes that the root no longer reaches and replaces all records with one.
        /// </summary>
        public void Cleanup()
        {
            lock (sync)
            {
                var reached = new HashSet<Guid>();
                var open = new Stack<Guid>();
                open.Push(Guid.Empty);
                while (open.Count > 0)
                {
                    var id = open.Pop();
                    if (!reached.Add(id)) continue;
                    // Any Guid value counts as a reference, because Workspace.Set stores a
                    // referenced node's id.
                    foreach (var value in NodeOf(snapshot, id).Values)
                        if (value is Guid reference) open.Push(reference);
                }
                snapshot = snapshot.RemoveRange(snapshot.Keys.Where(id => !reached.Contains(id)));

                var record = new List<object> { null };
                foreach (var node in snapshot)
                    foreach (var pair in node.Value)
                        record.AddRange(new[] { node.Key, pair.Key, pair.Value });
                var old = head;
                // The new record has a null previous key, so once it is stored it forms the whole
                // chain, and the old records are deleted only after that.
                Store(record);
                while (old != null)
                {
                    var previous = ((object[])storage.Value((Guid)old))[0];
                    storage.Remove((Guid)old);
                    old = previous;
                }
            }
        }

        internal void Commit(List<object> changes)
        {
            lock (sync)
            {
                // Changes go onto the latest committed snapshot, not the workspace's base, so a
                // later commit overwrites an earlier one only where both wrote the same node key.
                snapshot = Apply(snapshot, changes, 0);
                var record = new List<object> { head };
                record.AddRange(changes);
                Store(record);
            }
        }

        void Store(List<object> record)
        {
            var key = Guid.NewGuid();
            storage.AddOrUpdate(key, record.ToArray());
            // The record is written before the head moves to it, so the head never names a record
            // that is not yet stored.
            storage.AddOrUpdate(Guid.Empty, key);
            head = key;
        }

        internal static Node NodeOf(Snapshot snapshot, Guid id)
        {
            return snapshot.GetValueOrDefault(id, Node.Empty);
        }

        /// <summary>
        /// Applies the (id, key, value) triples from start on; a null value removes the key.
        /// </summary>
        internal static Snapshot Apply(Snapshot snapshot, IList<object> changes, int start)
        {
            for (int i = start; i < changes.Count; i += 3)
            {
                var id = (Guid)changes[i];
                var node = NodeOf(snapshot, id);
                // Removing a key leaves an empty node under the id rather than dropping it; for
                // example (id, 7L, null) on a node {7: g} yields an empty node.
                snapshot = snapshot.SetItem(id, changes[i + 2] == null ? node.Remove(changes[i + 1]) : node.SetItem(changes[i + 1], changes[i + 2]));
            }
            return snapshot;
        }
    }
}
