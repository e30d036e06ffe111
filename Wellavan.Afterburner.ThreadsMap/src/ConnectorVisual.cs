/*
 * Draws the edge between two node visuals from its laid-out spline points, with an optional
 * arrowhead at either end. It redraws whenever either endpoint node raises OnTransformChanged. It
 * uses the highlighted pen while any attached Focusable is highlighted. Edge must be set before
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GraphVizNet;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal abstract class ConnectorVisual : BoardVisual
    {
        public readonly NodeVisual NodeVisual1;
        public readonly NodeVisual NodeVisual2;

        private readonly Pen highlightedPen;
        private readonly Pen pen;

        private readonly IList<Focusable> focusables = new List<Focusable>();

        public ConnectorVisual(Board board, NodeVisual nodeVisual1, NodeVisual nodeVisual2, Pen highlightedPen, Pen pen)
            : base(board)
        {
            NodeVisual1 = nodeVisual1;
            // Subscribing to both nodes means that moving either node redraws the connector.
            NodeVisual1.OnTransformChanged += BoardVisual_OnTransformChanged;

            NodeVisual2 = nodeVisual2;
            NodeVisual2.OnTransformChanged += BoardVisual_OnTransformChanged;

            this.highlightedPen = highlightedPen;
            this.pen = pen;
        }

        public VizEdge Edge { get; protected set; }

        public void AddFocusable(Focusable focusable)
        {
            focusables.Add(focusable);
        }

        protected override void DrawInternal(DrawingContext dc)
        {
            var points = Edge.Points;

            if (points.Count == 0)
                return;

            var streamGeometry = new StreamGeometry();

            using (var context = streamGeometry.Open())
            {
                // The figure is unfilled and open, so the connector is drawn as a stroked line
                // only.
                context.BeginFigure(points[0], false, false);

                // The first point starts the figure; the rest are the bezier triples.
                var restOfPoints = Edge.Points.Skip(1);
                context.PolyBezierTo(restOfPoints.ToList(), true, true);

                if (Edge.EndPoint != null)
                {
                    var p1 = Edge.Points.Last();
                    var p2 = Edge.EndPoint.Value;

                    // The arrowhead at the target end points from the last spline point to
                    // EndPoint. The start arrow below mirrors this from the first point.
                    DrawArrow(context, p1, p2, 4);
                }

                if (Edge.StartPoint != null)
                {
                    var p1 = Edge.Points.First();
                    var p2 = Edge.StartPoint.Value;

                    DrawArrow(context, p1, p2, 4);
                }
            }
            streamGeometry.Freeze();

            dc.DrawGeometry(null, Highlighted ? highlightedPen : pen, streamGeometry);
        }

        public override bool Highlighted
        {
            get { return focusables.Any(f => f.Highlighted); }
        }

        /// <summary>
        /// Builds a triangle whose base is centred on from, with half-width width, and whose tip is
        /// at to. Example: from (10,0), to (0,0) and width 4 give v=(1,0), corners (10,4) and
        /// (10,-4), and tip (0,0). The triangle is outlined only, because DrawGeometry receives a
        /// null brush.
        /// </summary>
        private void DrawArrow(StreamGeometryContext context, Point from, Point to, double width)
        {
            var v = from - to;
            v.Normalize();

            context.BeginFigure(from, true, true);

            var m = new Matrix();
            m.Rotate(90);

            context.LineTo(from + m.Transform(v * width), true, true);
            context.LineTo(to, true, true);

            // Adding 180 to the earlier 90 gives 270 degrees, which is the opposite perpendicular.
            m.Rotate(180);

            context.LineTo(from + m.Transform(v * width), true, true);
        }

        void BoardVisual_OnTransformChanged()
        {
            Draw();
        }
    }
}
