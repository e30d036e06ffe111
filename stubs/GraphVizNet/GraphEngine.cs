// Stand-in for the outside GraphVizNet library (no registry serves it), with only the members the
// BackgroundProcessor and the threads-map viewer use; GraphEngine hands the layout on to Graphviz.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

namespace GraphVizNet
{
    /// <summary>
    /// Lays a VizGraph out in place with Graphviz's dot (found on the PATH): the graph goes to dot as
    /// DOT text, node centres and edge splines come back from dot's JSON output. Sizes are taken as
    /// points and positions come back in the same units, Y down. Nodes, subgraphs and ports go to
    /// dot under ids of their own (n0, cluster_0, p0), since the callers' names hold ':', which dot
    /// reads as a port's compass point.
    /// </summary>
    public class GraphEngine
    {
        private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

        public void DotLayout(VizGraph graph)
        {
            var nodeIds = new Dictionary<VizNode, string>();
            var ports = new Dictionary<VizNode, Dictionary<string, string>>();
            var edges = new List<VizEdge>();
            var dot = new StringBuilder("digraph {\nnode [shape=box fixedsize=true margin=0]\n");
            int clusterCount = 0;
            WriteGraph(dot, graph, nodeIds, ports, edges, ref clusterCount);
            for (int i = 0; i < edges.Count; i++)
            {
                VizEdge edge = edges[i];
                dot.AppendFormat("{0} -> {1} [id=e{2} dir={3}{4}{5}]\n", nodeIds[edge.Tail], nodeIds[edge.Head], i,
                    edge.Direction.ToString().ToLowerInvariant(), PortAttribute(" tailport=", ports[edge.Tail], edge.TailPort),
                    PortAttribute(" headport=", ports[edge.Head], edge.HeadPort));
            }
            dot.Append("}\n");

            JsonGraph layout = RunDot(dot.ToString());
            double[] bb = layout.Bb.Split(',').Select(n => double.Parse(n, invariant)).ToArray();
            var nodesById = nodeIds.ToDictionary(pair => pair.Value, pair => pair.Key);
            foreach (JsonObject json in layout.Objects ?? new List<JsonObject>())
            {
                if (json.Pos != null && nodesById.ContainsKey(json.Name))
                    nodesById[json.Name].Pos = ToPoint(json.Pos, bb);
            }
            foreach (JsonObject json in layout.Edges ?? new List<JsonObject>())
            {
                VizEdge edge = edges[int.Parse(json.Id.Substring(1), invariant)];
                edge.Points = new List<Point>();
                edge.StartPoint = null;
                edge.EndPoint = null;
                foreach (string point in json.Pos.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (point.StartsWith("s,"))
                        edge.StartPoint = ToPoint(point.Substring(2), bb);
                    else if (point.StartsWith("e,"))
                        edge.EndPoint = ToPoint(point.Substring(2), bb);
                    else
                        edge.Points.Add(ToPoint(point, bb));
                }
            }
        }

        private static void WriteGraph(StringBuilder dot, VizGraph graph, Dictionary<VizNode, string> nodeIds,
            Dictionary<VizNode, Dictionary<string, string>> ports, List<VizEdge> edges, ref int clusterCount)
        {
            foreach (VizNode node in graph.Nodes)
            {
                // MRecord goes as a rounded box: dot's own record shapes take no ports from the table label.
                string id = "n" + nodeIds.Count;
                nodeIds.Add(node, id);
                ports.Add(node, new Dictionary<string, string>());
                dot.AppendFormat(invariant, "{0} [width={1:0.#####} height={2:0.#####}{3} label=<{4}>]\n", id,
                    node.Size.Width / 72, node.Size.Height / 72, node.Shape == VizNodeShape.MRecord ? " style=rounded" : "",
                    Label(node, ports[node]));
            }
            foreach (VizGraph subgraph in graph.Subgraphs.Values)
            {
                dot.AppendFormat("subgraph cluster_{0} {{\n", clusterCount++);
                WriteGraph(dot, subgraph, nodeIds, ports, edges, ref clusterCount);
                dot.Append("}\n");
            }
            // Edges are written after all nodes, so that no edge declares a node inside a subgraph.
            edges.AddRange(graph.Edges);
        }

        /// <summary>
        /// A table of the node's size whose cells of 2 x 2 points (1 high at the top and the bottom)
        /// are the lanes' ports: columns at the thread lanes' x, rows at the object lanes' y.
        /// </summary>
        private static string Label(VizNode node, Dictionary<string, string> ports)
        {
            int width = (int)Math.Round(node.Size.Width), height = (int)Math.Round(node.Size.Height);
            var columns = new List<Tuple<int, string>>();
            int x = 0;
            foreach (var lane in (node.ThreadLanes ?? new List<Tuple<string, double>>()).OrderBy(lane => lane.Item2))
            {
                int left = (int)Math.Round(lane.Item2) - 1;
                if (left > x)
                    columns.Add(Tuple.Create(left - x, (string)null));
                columns.Add(Tuple.Create(2, lane.Item1));
                x = Math.Max(x, left) + 2;
            }
            if (width > x || columns.Count == 0)
                columns.Add(Tuple.Create(Math.Max(width - x, 1), (string)null));
            int tableWidth = columns.Sum(column => column.Item1);

            var table = new StringBuilder("<TABLE BORDER=\"0\" CELLBORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">");
            LaneRow(table, columns, "_HEAD", ":n", ports);
            int y = 1;
            foreach (var lane in (node.ObjectLanes ?? new List<Tuple<string, double>>()).OrderBy(lane => lane.Item2))
            {
                int top = (int)Math.Round(lane.Item2) - 1;
                if (top > y)
                    table.AppendFormat("<TR>{0}</TR>", Cell(tableWidth, top - y, columns.Count, null));
                table.AppendFormat("<TR>{0}</TR>", Cell(tableWidth, 2, columns.Count, AddPort(ports, lane.Item1, "")));
                y = Math.Max(y, top) + 2;
            }
            if (height - 1 > y)
                table.AppendFormat("<TR>{0}</TR>", Cell(tableWidth, height - 1 - y, columns.Count, null));
            LaneRow(table, columns, "_TAIL", ":s", ports);
            return table.Append("</TABLE>").ToString();
        }

        private static void LaneRow(StringBuilder table, List<Tuple<int, string>> columns, string suffix, string side, Dictionary<string, string> ports)
        {
            table.Append("<TR>");
            foreach (var column in columns)
                table.Append(Cell(column.Item1, 1, 1, column.Item2 == null ? null : AddPort(ports, column.Item2 + suffix, side)));
            table.Append("</TR>");
        }

        private static string Cell(int width, int height, int columnSpan, string port)
        {
            return string.Format("<TD FIXEDSIZE=\"TRUE\" WIDTH=\"{0}\" HEIGHT=\"{1}\" COLSPAN=\"{2}\"{3}></TD>",
                width, height, columnSpan, port == null ? "" : " PORT=\"" + port + "\"");
        }

        private static string AddPort(Dictionary<string, string> ports, string name, string side)
        {
            string id = "p" + ports.Count;
            ports[name] = id + side;
            return id;
        }

        private static string PortAttribute(string attribute, Dictionary<string, string> ports, string name)
        {
            return name != null && ports.TryGetValue(name, out string port) ? attribute + "\"" + port + "\"" : "";
        }

        /// <summary>
        /// A dot "x,y" (Y up) as a point in the layout with the bounding box bb (Y down).
        /// </summary>
        private static Point ToPoint(string xy, double[] bb)
        {
            string[] parts = xy.Split(',');
            return new Point(double.Parse(parts[0], NumberStyles.Float, invariant) - bb[0],
                bb[3] - double.Parse(parts[1], NumberStyles.Float, invariant));
        }

        private static JsonGraph RunDot(string dot)
        {
            var startInfo = new ProcessStartInfo("dot", "-Tjson0")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(dot);
                process.StandardInput.Close();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("dot rejected the graph (exit code " + process.ExitCode + "): " + error.Result.Trim());
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(output.Result)))
                    return (JsonGraph)new DataContractJsonSerializer(typeof(JsonGraph)).ReadObject(stream);
            }
        }

        [DataContract]
        private class JsonGraph
        {
            [DataMember(Name = "bb")] public string Bb;
            [DataMember(Name = "objects")] public List<JsonObject> Objects;
            [DataMember(Name = "edges")] public List<JsonObject> Edges;
        }

        /// <summary>
        /// A node, subgraph or edge of dot's JSON output.
        /// </summary>
        [DataContract]
        private class JsonObject
        {
            [DataMember(Name = "name")] public string Name;
            [DataMember(Name = "id")] public string Id;
            [DataMember(Name = "pos")] public string Pos;
        }
    }
}
