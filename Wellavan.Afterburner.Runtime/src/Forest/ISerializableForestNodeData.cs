/*
 * Node data that prepares itself for serialization and returns its TKey.
 */
namespace Wellavan.Afterburner.Runtime.Forest
{
    public interface ISerializableForestNodeData<TKey>
    {
        TKey OnSerializing();
    }
}
