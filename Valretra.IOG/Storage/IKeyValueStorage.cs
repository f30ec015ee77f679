namespace Valretra.IOG.Storage
{
    /// <summary>
    /// Storage of values by key; Value returns the default when the key is absent.
    /// </summary>
    public interface IKeyValueStorage<TKey, TValue>
    {
        TValue Value(TKey key);

        void AddOrUpdate(TKey key, TValue value);

        void Remove(TKey key);
    }
}
