/*
 * One step of a path through the wait-for graph: a node plus the link it was reached from, so
 * following ArrivalLink walks back to the start, where it is null.
 */
namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
	internal class WaitForGraphTraversalLink
	{
		public WaitForGraphTraversalLink(WaitForGraphNode node, WaitForGraphTraversalLink arrivalLink)
		{
			Node = node;
			ArrivalLink = arrivalLink;
		} // ctor

		// object
		public override string ToString()
		{
			return Node?.ToString() + "->" + (ArrivalLink != null ? ArrivalLink.ToString() : "null");
		} // ToString()

		public WaitForGraphNode Node { get; private set; }
		public WaitForGraphTraversalLink ArrivalLink { get; private set; }
	} // class WaitForGraphTraversalLink
} // namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
