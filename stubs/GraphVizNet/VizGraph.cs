// Stand-in for the outside GraphVizNet library (no registry serves it), with only the members the
// BackgroundProcessor and the threads-map viewer use; GraphEngine hands the layout on to Graphviz.
using System;
using System.Collections.Generic;

namespace GraphVizNet
{
    /// <summary>
    /// Graph handed to GraphEngine.DotLayout. Subgraphs (e.g. one per AppDomain name) group their
    /// nodes in a box of their own.
    /// </summary>
    [Serializable]
    public class VizGraph
    {
        public List<VizNode> Nodes { get; } = new List<VizNode>();
        public List<VizEdge> Edges { get; } = new List<VizEdge>();
        public Dictionary<string, VizGraph> Subgraphs { get; } = new Dictionary<string, VizGraph>();
    }
}
