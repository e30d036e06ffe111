namespace Wellavan.Afterburner.Runtime.Forest
{
    /// <summary>
    /// Data stored in a forest node: its key among siblings, how two datas of one key merge, and
    /// the "multi" data that stands for several siblings taken together.
    /// </summary>
    public interface IForestNodeData<TKey, TData> : ISerializableForestNodeData<TKey>
    {
        TKey Key { get; }

        void Merge(TData otherData);

        bool IsMultiData { get; }

        TData CreateMultiData(TData[] datas);
    }
}
