/*
 * Board visual bound to a laid-out graph node, which subclasses assign.
 */
using GraphVizNet;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal abstract class NodeVisual : BoardVisual
    {
        public NodeVisual(Board board)
            : base(board)
        {}

        public VizNode Node { get; protected set; }
    }
}
