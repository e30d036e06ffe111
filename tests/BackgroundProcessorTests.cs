/*
 * Drives the background layout program end to end: a VizGraph is serialized into the shared temp
 * file, the program runs under mono and reads it from there, and whatever it writes back to that
 * file (a laid-out graph or an exception) is deserialized next to its exit code. Node and Edge
 * build inputs whose lane names and port names match each other. AssertNear and AssertOnSide check
 * edge endpoints against a node's centre, size and lane offset. One test checks where laid-out
 * edges end; the other checks that a graph dot refuses comes back as an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using GraphVizNet;
using Wellavan.Afterburner.Common;
using Xunit;

namespace Wellavan.Afterburner.Tests
{
    /// <summary>
    /// Runs the BackgroundProcessor as the threads-map viewer does: the graph goes to
    /// Utils.TempFilePath (BinaryFormatter), mono bin/Wellavan.Afterburner.BackgroundProcessor.exe
    /// lays it out with dot and writes the graph, or the exception, back there.
    /// </summary>
    [Collection("Utils.TempFilePath")]
    public class BackgroundProcessorTests
    {
        /// <summary>
        /// Writes the graph, runs the processor to completion and reads back the same file, so the
        /// result is only meaningful if the processor overwrote it; tests sharing that path are
        /// kept from running at once by the collection attribute.
        /// </summary>
        private static int Run(VizGraph graph, out object result)
        {
            // One formatter serves both directions, since the file carries either a VizGraph or an
            // exception and the caller decides which by casting.
            var formatter = new BinaryFormatter();
            // FileMode.Create truncates whatever an earlier run left, so a shorter graph never
            // leaves trailing bytes behind.
            using (var output = new FileStream(Utils.TempFilePath, FileMode.Create))
                formatter.Serialize(output, graph);
            // The processor is started through mono with the installation folder's executable path
            // as its only argument.
            var startInfo = new ProcessStartInfo("mono", Path.Combine(Utils.InstallationPath, "Wellavan.Afterburner.BackgroundProcessor.exe"));
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                // The file must not be opened before the process exits, or the read could see a
                // half-written result.
                process.WaitForExit();
                using (var input = new FileStream(Utils.TempFilePath, FileMode.Open))
                    result = formatter.Deserialize(input);
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Builds a node whose thread lanes are named by position, so the first offset becomes
        /// "ThreadVisual:1", the second "ThreadVisual:2"; object lanes are passed in whole with
        /// their own names.
        /// </summary>
        private static VizNode Node(string name, double width, double height, VizNodeShape shape, double[] threadLanes, params System.Tuple<string, double>[] objectLanes)
        {
            var node = new VizNode { Name = name, Size = new Size(width, height), Shape = shape, ObjectLanes = new List<System.Tuple<string, double>>(objectLanes) };
            node.ThreadLanes = new List<System.Tuple<string, double>>();
            // Lane names are 1-based: with offsets { 40, 60 } the node gets ThreadVisual:1 at 40
            // and ThreadVisual:2 at 60.
            for (int i = 0; i < threadLanes.Length; i++)
                node.ThreadLanes.Add(Tuple.Create("ThreadVisual:" + (i + 1), threadLanes[i]));
            return node;
        }

        /// <summary>
        /// Ports may be null, which is how an edge without lane endpoints is made; every edge is
        /// drawn with arrows at both ends.
        /// </summary>
        private static VizEdge Edge(VizNode tail, string tailPort, VizNode head, string headPort)
        {
            return new VizEdge { Tail = tail, TailPort = tailPort, Head = head, HeadPort = headPort, Direction = DirectionEnum.Both };
        }

        /// <summary>
        /// Allows 2 units of slack on each axis; a null point makes Value throw, which fails the
        /// test as well.
        /// </summary>
        private static void AssertNear(double x, double y, Point? point)
        {
            Assert.True(Math.Abs(point.Value.X - x) <= 2 && Math.Abs(point.Value.Y - y) <= 2, string.Format("{0} is not near {1},{2}", point, x, y));
        }

        /// <summary>
        /// Picks the left or right side from where the point actually lies relative to the centre,
        /// then expects it at that side's edge and at the lane's height measured down from the
        /// node's top.
        /// </summary>
        private static void AssertOnSide(VizNode node, double laneY, Point? point)
        {
            // For a 140-wide node centred at X=300, a point at X=231 is left of centre, so the
            // expected X is 300-70=230.
            double side = point.Value.X < node.Pos.X ? -node.Size.Width / 2 : node.Size.Width / 2;
            AssertNear(node.Pos.X + side, node.Pos.Y - node.Size.Height / 2 + laneY, point);
        }

        /// <summary>
        /// Two class nodes in separate subgraphs and two thread nodes at the top level, joined by
        /// three thread edges and one shared-object edge.
        /// </summary>
        [Fact]
        public void LaysOutGraphOfSubgraphsWithEdgesEndingAtLanePorts()
        {
            var graph = new VizGraph();
            VizNode a = Node("ClassVisual:A", 140, 80, VizNodeShape.Box, new double[] { 40, 60 }, Tuple.Create("SharedObjectVisual:A:o", 40.0));
            VizNode b = Node("ClassVisual:B", 120, 60, VizNodeShape.Box, new double[] { 40 }, Tuple.Create("SharedObjectVisual:B:o", 30.0));
            VizNode t1 = Node("ThreadVisual:1", 32, 50, VizNodeShape.MRecord, new double[] { 16 });
            // Thread 2 starts with no numbered lanes; its single lane is added by hand under the
            // name ThreadVisual:2, so it matches the port names used by the second edge.
            VizNode t2 = Node("ThreadVisual:2", 32, 50, VizNodeShape.MRecord, new double[0]);
            t2.ThreadLanes.Add(Tuple.Create("ThreadVisual:2", 16.0));
            graph.Subgraphs["Domain 1"] = new VizGraph();
            graph.Subgraphs["Domain 2"] = new VizGraph();
            graph.Subgraphs["Domain 1"].Nodes.Add(a);
            graph.Subgraphs["Domain 2"].Nodes.Add(b);
            graph.Nodes.AddRange(new[] { t1, t2 });
            // Each thread edge leaves its tail's lane port with the _TAIL suffix and enters the
            // head's lane of the same thread with _HEAD.
            graph.Edges.Add(Edge(t1, "ThreadVisual:1_TAIL", a, "ThreadVisual:1_HEAD"));
            graph.Edges.Add(Edge(t2, "ThreadVisual:2_TAIL", a, "ThreadVisual:2_HEAD"));
            graph.Edges.Add(Edge(a, "ThreadVisual:1_TAIL", b, "ThreadVisual:1_HEAD"));
            // The shared-object edge uses the object lane names directly as ports, on both nodes.
            graph.Edges.Add(Edge(a, "SharedObjectVisual:A:o", b, "SharedObjectVisual:B:o"));

            object result;
            Assert.Equal(0, Run(graph, out result));

            var laidOut = (VizGraph)result;
            // Nodes come back split between the top level and the subgraphs, so all four are
            // gathered before the checks.
            var nodes = new List<VizNode>(laidOut.Nodes);
            nodes.Add(laidOut.Subgraphs["Domain 1"].Nodes[0]);
            nodes.Add(laidOut.Subgraphs["Domain 2"].Nodes[0]);
            // Pos is a node's centre, so X >= width/2 and Y >= height/2 mean no node reaches into
            // negative coordinates.
            foreach (VizNode node in nodes)
                Assert.True(node.Pos.X >= node.Size.Width / 2 && node.Pos.Y >= node.Size.Height / 2, node.Name + " at " + node.Pos);
            // Dot draws edges as cubic Bézier splines: a start point plus three per segment, so
            // valid counts are 4, 7, 10 and so on.
            foreach (VizEdge edge in laidOut.Edges)
                Assert.True(edge.Points.Count >= 4 && edge.Points.Count % 3 == 1, edge.Points.Count + " points");
            // Thread edges: from the tail's lane at its bottom side to the head's lane at its top side.
            int[] tailLanes = { 16, 16, 40 }, headLanes = { 40, 60, 40 };
            // Lane offsets count from the node's left edge; Y grows downward, so the bottom is
            // Pos.Y + height/2 and the top is Pos.Y - height/2.
            for (int i = 0; i < 3; i++)
            {
                VizEdge edge = laidOut.Edges[i];
                // For edge 0 the tail is thread 1, 32 wide with its lane at 16, so the start is
                // expected at Pos.X - 16 + 16, the bottom centre.
                AssertNear(edge.Tail.Pos.X - edge.Tail.Size.Width / 2 + tailLanes[i], edge.Tail.Pos.Y + edge.Tail.Size.Height / 2, edge.StartPoint);
                AssertNear(edge.Head.Pos.X - edge.Head.Size.Width / 2 + headLanes[i], edge.Head.Pos.Y - edge.Head.Size.Height / 2, edge.EndPoint);
            }
            // The shared-object edge ends on a side of each node at the object lane's height.
            AssertOnSide(laidOut.Edges[3].Tail, 40, laidOut.Edges[3].StartPoint);
            // Node B is 60 high with its object lane at 30, so the end is expected at Pos.Y - 30 +
            // 30, level with its centre; A's lane at 40 on an 80-high node gives the same.
            AssertOnSide(laidOut.Edges[3].Head, 30, laidOut.Edges[3].EndPoint);
        }

        [Fact]
        public void GraphThatDotRejectsComesBackAsExceptionWithExitCodeMinusOne()
        {
            // A class in a subgraph too wide for dot's edge lengths (at most 65535 points).
            var graph = new VizGraph();
            // The width alone exceeds dot's limit; no lanes are given, so the edge below has no
            // ports.
            VizNode wide = Node("ClassVisual:Wide", 200000, 40, VizNodeShape.Box, new double[0]);
            VizNode other = Node("ClassVisual:Other", 40, 40, VizNodeShape.Box, new double[0]);
            graph.Subgraphs["Domain"] = new VizGraph();
            graph.Subgraphs["Domain"].Nodes.Add(wide);
            graph.Nodes.Add(other);
            graph.Edges.Add(Edge(other, null, wide, null));

            object result;
            // Main's -1 comes back in the one byte that Linux keeps of an exit code.
            Assert.Equal(-1, (sbyte)Run(graph, out result));

            // IsAssignableFrom both asserts the type and returns the result typed as Exception, so
            // its message can be read.
            Assert.Contains("larger than maximum 65535", Assert.IsAssignableFrom<Exception>(result).Message);
        }
    }
}
