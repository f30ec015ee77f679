using System;

namespace Valretra.IOG
{
    /// <summary>
    /// An object handed out by a workspace, standing for the node with this id.
    /// </summary>
    interface INode
    {
        Guid Id { get; }
    }
}
