/*
 * A forest with a single root: AddChild with a null parent throws once any root exists, even one
 * with the same key.
 */
using System;

namespace Wellavan.Afterburner.Runtime.Forest
{
    internal class Tree<TKey, TData> : Forest<TKey, TData> where TData : IForestNodeData<TKey, TData>
    {
        public override Node<TKey, TData> AddChild(Node<TKey, TData> parent, TData childData)
        {
            if (parent == null && _roots.Count == 1)
            {
                throw new Exception("Only one root node is allowed: " + childData);
            }

            return base.AddChild(parent, childData);
        }
    }
}
