// Stand-in for the outside GraphVizNet library (no registry serves it), with only the members the
// BackgroundProcessor and the threads-map viewer use; GraphEngine hands the layout on to Graphviz.
using System;
using System.Collections.Generic;
using System.Windows;

namespace GraphVizNet
{
    public enum DirectionEnum { Forward, Back, Both, None }

    /// <summary>
    /// Edge from Tail (port TailPort) to Head (port HeadPort). After layout Points holds a start
    /// point and then groups of three Bézier points; StartPoint and EndPoint are the arrow tips at
    /// the tail and the head, when the Direction draws them.
    /// </summary>
    [Serializable]
    public class VizEdge
    {
        public VizNode Tail { get; set; }
        public VizNode Head { get; set; }
        public string TailPort { get; set; }
        public string HeadPort { get; set; }
        public DirectionEnum Direction { get; set; }
        public List<Point> Points { get; set; } = new List<Point>();
        public Point? StartPoint { get; set; }
        public Point? EndPoint { get; set; }
    }
}
