/*
 * Base for nodes of the wait-for graph searched for deadlocks. A node yields its outgoing leads
 * depending on the node it was reached from. ResetLeadsExaminationData must run before those leads
 * are examined, because it stores a fresh enumerator and count and zeroes the examined counter,
 * which callers then advance with IncrementExaminedLeadsCount.
 */
using System.Text;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    abstract class WaitForGraphNode
    {
        public bool WaitingForAll { get; protected set; }
        public System.Collections.Generic.IEnumerator<WaitForGraphNode> LeadsEnumerator { get; private set; }
        public int LeadsCount { get; private set; }
        public int ExaminedLeadsCount { get; private set; }

        protected abstract System.Collections.Generic.ICollection<WaitForGraphNode> GetLeads(WaitForGraphNode arrivalNode);

        public void IncrementExaminedLeadsCount()
        {
            ExaminedLeadsCount += 1;
        }

        public void ResetLeadsExaminationData(WaitForGraphNode arrivalNode)
        {
            var leads = GetLeads(arrivalNode);
            LeadsEnumerator = leads.GetEnumerator();
            LeadsCount = leads.Count;
            ExaminedLeadsCount = 0;
        }

        /// <summary>
        /// Nodes are not dead ends unless a subclass overrides this.
        /// </summary>
        public virtual bool IsDeadEnd(WaitForGraphNode arrivalNode, StringBuilder report) { return false; }

    }
}
