/*
 * Defines the model: a root holding an ordered collection of entities carrying integer Ids.
 */
using Valretra.IOG.Ordering;
using Valretra.IOG.Collections;
using Valretra.IOG.Types;

namespace IOGConcurrentCollectionTest
{
    public interface IEntity1 {
        int Id{get;set;}
    }

    public interface IDataModel {
        IOrderedCollection<IEntity1> Entities1 { get; set; }
    }
}
