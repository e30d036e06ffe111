/*
 * Draws a solid connector between two node visuals along a single thread's path. It registers the
 * thread's Focusable, and its key is built from that Focusable's key plus both node keys. Before
 * layout it adds a two-way GraphViz edge whose ports are the thread key with "_TAIL" and "_HEAD"
 * appended. Unlike the shared-object connector, its pens have no dash style.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using GraphVizNet;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class ThreadConnectorVisual : ConnectorVisual
    {
        private static readonly Pen highlightedPen = new Pen(Brushes.Black, 0.7);
        private static readonly Pen pen = new Pen(Brushes.DarkGray, 0.7);

        private readonly ThreadVisual threadVisual;

        static ThreadConnectorVisual()
        {
            highlightedPen.Freeze();
            pen.Freeze();
        }

        public ThreadConnectorVisual(Board board, ThreadVisual threadVisual, NodeVisual nodeVisual1, NodeVisual nodeVisual2)
            : base(board, nodeVisual1, nodeVisual2, highlightedPen, pen)
        {
            this.threadVisual = threadVisual;

            // The same Focusable object is passed to the thread visual and to this connector.
            AddFocusable(this.threadVisual.Focusable);
        }

        public override string Key
        {
            // For example, Focusable key F between nodes N1 and N2 gives
            // "ThreadConnectorVisual:F-N1-N2". Reversing the nodes gives a different key.
            get { return GetVisualKey(threadVisual.Focusable, NodeVisual1, NodeVisual2); }
        }

        public override List<BoardVisual> BeforeLayout(GraphVizNet.VizGraph graph)
        {
            List<BoardVisual> addedVisuals = base.BeforeLayout(graph);

            Edge = new GraphVizNet.VizEdge();
            Edge.Tail = NodeVisual1.Node;
            // One thread key yields two distinct ports. For example, key "K" gives tail port
            // "K_TAIL" and head port "K_HEAD".
            Edge.TailPort = threadVisual.Key + "_TAIL";
            Edge.Head = NodeVisual2.Node;
            Edge.HeadPort = threadVisual.Key + "_HEAD";
            Edge.Direction = GraphVizNet.DirectionEnum.Both;
            graph.Edges.Add(Edge);

            return addedVisuals;
        }

        public static string GetVisualKey(Focusable focusable, NodeVisual nodeVisual1, NodeVisual nodeVisual2)
        {
            return "ThreadConnectorVisual:" + focusable.Key + "-" + nodeVisual1.Key + "-" + nodeVisual2.Key;
        }
    }
}
