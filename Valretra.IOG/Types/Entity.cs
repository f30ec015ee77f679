using System;
using System.Reflection;

namespace Valretra.IOG.Types
{
    /// <summary>
    /// Object made at run time for an entity interface; its properties read and write the entity's
    /// node, and a property of an interface type holds the other object's id.
    /// </summary>
    class Entity : DispatchProxy, INode
    {
        internal Workspace workspace;
        internal Guid id;

        Guid INode.Id => id;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var name = targetMethod.Name.Substring(4);
            if (targetMethod.Name.StartsWith("set_"))
            {
                workspace.Set(id, name, args[0]);
                return null;
            }

            var type = targetMethod.ReturnType;
            if (!workspace.NodeOf(id).TryGetValue(name, out var value))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            return type.IsInterface ? workspace.Wrap(type, (Guid)value) : value;
        }
    }
}
