/*
 * Draws a dashed connector between two shared objects that each sit inside a class visual. The
 * base ConnectorVisual gets the two owning class visuals as its end nodes, plus a black pen for
 * the highlighted state and a dark gray pen otherwise. Before layout it adds a two-way GraphViz
 * edge between those class nodes. The edge's port names are the two shared-object keys.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using GraphVizNet;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class SharedObjectConnectorVisual : ConnectorVisual
    {
        private static readonly Pen highlightedPen = new Pen(Brushes.Black, 0.7);
        private static readonly Pen pen = new Pen(Brushes.DarkGray, 0.7);

        private readonly SharedObjectVisual sharedObjectVisual1;
        private readonly SharedObjectVisual sharedObjectVisual2;

        static SharedObjectConnectorVisual()
        {
            // Both pens get the same 6-on, 14-off dash pattern, measured in multiples of the pen
            // thickness. Freezing makes them immutable, so one static instance can serve every
            // connector.
            highlightedPen.DashStyle = new DashStyle(new double[] { 6, 14 }, 0);
            highlightedPen.Freeze();
            pen.DashStyle = new DashStyle(new double[] { 6, 14 }, 0);
            pen.Freeze();
        }

        public SharedObjectConnectorVisual(Board board, SharedObjectVisual sharedObjectVisual1, SharedObjectVisual sharedObjectVisual2)
            : base(board, sharedObjectVisual1.ClassVisual, sharedObjectVisual2.ClassVisual, highlightedPen, pen)
        {
            this.sharedObjectVisual1 = sharedObjectVisual1;
            this.sharedObjectVisual2 = sharedObjectVisual2;
        }

        public override string Key
        {
            // The key includes both shared objects and both nodes in order. Swapping the two ends
            // therefore gives a different key.
            get { return GetVisualKey(sharedObjectVisual1, NodeVisual1, sharedObjectVisual2, NodeVisual2); }
        }

        public override List<BoardVisual> BeforeLayout(GraphVizNet.VizGraph graph)
        {
            List<BoardVisual> addedVisuals = base.BeforeLayout(graph);

            // A fresh edge is built on each layout pass. Tail and Head read the node visuals' Node
            // properties, so those nodes must already exist in the graph.
            Edge = new GraphVizNet.VizEdge();
            Edge.Tail = NodeVisual1.Node;
            Edge.TailPort = sharedObjectVisual1.Key;
            Edge.Head = NodeVisual2.Node;
            Edge.HeadPort = sharedObjectVisual2.Key;
            Edge.Direction = GraphVizNet.DirectionEnum.Both;
            graph.Edges.Add(Edge);

            return addedVisuals;
        }

        /// <summary>
        /// The key can be computed from its parts without an instance. For example, keys A, N1, B
        /// and N2 give "SharedObjectConnectorVisual:A-N1-B-N2".
        /// </summary>
        public static string GetVisualKey(SharedObjectVisual sharedObjectVisual1, NodeVisual nodeVisual1, SharedObjectVisual sharedObjectVisual2, NodeVisual nodeVisual2)
        {
            return "SharedObjectConnectorVisual:" + sharedObjectVisual1.Key + "-" + nodeVisual1.Key + "-" + sharedObjectVisual2.Key + "-" + nodeVisual2.Key;
        }
    }
}
