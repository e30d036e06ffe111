/*
 * Collects edit operations and returns them sorted by TargetPos, with ties kept in the order they
 * were added. Each entry pairs the operation with its insertion index, and the comparer uses that
 * index as the tiebreaker because List.Sort is not stable.
 */
using System.Collections;
using System.Collections.Generic;

using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.Reassembler.Operations
{
    internal class OperationsList : IEnumerable<OperationBase>
    {
        /// <summary>
        /// Item2 is the count at the moment of adding, so indices rise with each Add and restart
        /// from zero after Clear.
        /// </summary>
        private readonly List<Tuple<OperationBase, int>> operations = new List<Tuple<OperationBase, int>>(10);

        public void Add(OperationBase operation)
        {
            this.operations.Add(new Tuple<OperationBase, int>(operation, this.operations.Count));
        }

        public void AddRange(IEnumerable<OperationBase> operations)
        {
            OperationsList list = operations as OperationsList;

            if (list == null)
            {
                foreach (var operation in operations)
                {
                    this.Add(operation);
                }
            }
            else
            {
                // Reads the other list's stored entries in their current order, which is sorted if
                // that list was enumerated before, and gives each entry a fresh index here.
                foreach (var operation in list.operations)
                {
                    this.Add(operation.Item1);
                }
            }
        }

        public int Count
        {
            get { return this.operations.Count; }
        }

        private static readonly Comparer comparer = new Comparer();

        public void Clear()
        {
            this.operations.Clear();
        }

        public IEnumerator<OperationBase> GetEnumerator()
        {
            // Sorts in place on every enumeration, so the stored order changes after the first
            // call.
            this.operations.Sort(comparer);

            // Enumeration runs over this copy, so later Adds do not disturb it.
            List<OperationBase> operationList = new List<OperationBase>(this.operations.Count);

            foreach (Tuple<OperationBase, int> operation in this.operations)
            {
                operationList.Add(operation.Item1);
            }

            return operationList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private class Comparer : IComparer<Tuple<OperationBase, int>>
        {
            public int Compare(Tuple<OperationBase, int> x, Tuple<OperationBase, int> y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }

                if (x == null)
                {
                    return -1;
                }

                if (y == null)
                {
                    return 1;
                }

                // Equal positions fall back to insertion index. For example, two inserts at 20
                // added as entries 3 and 5 come out as 3, then 5.
                if (x.Item1.TargetPos == y.Item1.TargetPos)
                {
                    if (x.Item2 >= y.Item2)
                    {
                        return 1;
                    }

                    return -1;
                }

                if (x.Item1.TargetPos >= y.Item1.TargetPos)
                {
                    return 1;
                }

                return -1;
            }
        }
    }
}
