/*
 * Gives each caller a private snapshot plus a flat list of pending (id, key, value) triples that
 * are applied to it as they are made. Wrap turns a node id into either an ordered collection or a
 * proxy entity bound to this workspace, and Data does so for the root node at Guid.Empty. Update
 * rebases the pending changes onto the context's latest snapshot, and Commit hands them to the
 * context and clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Valretra.IOG.Collections;
using Valretra.IOG.Ordering;
using Valretra.IOG.Types;
using Node = System.Collections.Immutable.ImmutableSortedDictionary<object, object>;
using Snapshot = System.Collections.Immutable.ImmutableDictionary<System.Guid, System.Collections.Immutable.ImmutableSortedDictionary<object, object>>;

namespace Valretra.IOG
{
    /// <summary>
    /// What a workspace holds whatever its data type: its snapshot and its uncommitted changes, each
    /// an (id, key, value) triple.
    /// </summary>
    public class Workspace : IDisposable
    {
        readonly Context context;
        readonly List<object> changes = new List<object>();
        Snapshot snapshot;

        internal Workspace(Context context)
        {
            this.context = context;
            snapshot = context.snapshot;
        }

        public T New<T>()
        {
            return (T)Wrap(typeof(T), Guid.NewGuid());
        }

        public void Update()
        {
            // Pending changes are replayed on top, so uncommitted edits survive the refresh.
            snapshot = Context.Apply(context.snapshot, changes, 0);
        }

        public void Commit()
        {
            context.Commit(changes);
            // The snapshot is not refreshed here; it already holds this workspace's own changes.
            changes.Clear();
        }

        public void Dispose()
        {
            changes.Clear();
        }

        internal Node NodeOf(Guid id)
        {
            return Context.NodeOf(snapshot, id);
        }

        internal void Set(Guid id, object key, object value)
        {
            // Storing an INode's id instead of the object makes references Guids, which Cleanup
            // follows and Entity wraps back into objects.
            changes.AddRange(new[] { id, key, value is INode node ? node.Id : value });
            snapshot = Context.Apply(snapshot, changes, changes.Count - 3);
        }

        internal object Wrap(Type type, Guid id)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IOrderedCollection<>))
                return Activator.CreateInstance(typeof(OrderedCollection<>).MakeGenericType(type.GetGenericArguments()), this, id);

            var entity = (Entity)DispatchProxy.Create(type, typeof(Entity));
            entity.workspace = this;
            entity.id = id;
            return entity;
        }
    }

    /// <summary>
    /// Workspace whose Data is the root object, seen as TDataType.
    /// </summary>
    public class Workspace<TDataType> : Workspace
    {
        internal Workspace(Context context) : base(context)
        {
        }

        public TDataType Data => (TDataType)Wrap(typeof(TDataType), Guid.Empty);
    }
}
