// Stand-in for the outside GraphVizNet library (no registry serves it), with only the members the
// BackgroundProcessor and the threads-map viewer use; GraphEngine hands the layout on to Graphviz.
using System;
using System.Collections.Generic;
using System.Windows;

namespace GraphVizNet
{
    public enum VizNodeShape { Box, MRecord }

    /// <summary>
    /// A node of Size (Y down). A thread lane (key, x) gives the ports key_HEAD on the top side and
    /// key_TAIL on the bottom side at x; an object lane (key, y) gives the port key at height y.
    /// After layout Pos is the node's centre, in the units of Size.
    /// </summary>
    [Serializable]
    public class VizNode
    {
        public string Name { get; set; }
        public Size Size { get; set; }
        public VizNodeShape Shape { get; set; }
        public List<Tuple<string, double>> ThreadLanes { get; set; }
        public List<Tuple<string, double>> ObjectLanes { get; set; }
        public Point Pos { get; set; }
    }
}
