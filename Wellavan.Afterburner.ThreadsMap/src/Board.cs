using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GraphVizNet;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using CommonUtils = Wellavan.Afterburner.Common.Utils;
// Board itself has a Focusable property (UIElement) and System.Diagnostics a ThreadState.
using FocusGroup = Wellavan.Afterburner.ThreadsMap.Focusable;
using ThreadState = Wellavan.Afterburner.Runtime.Features.ThreadsMap.ThreadState;

namespace Wellavan.Afterburner.ThreadsMap
{
    /// <summary>
    /// The canvas the threads map is drawn on. Setting Model creates a visual per thread, class,
    /// shared object and connection, lays them out in the BackgroundProcessor (one subgraph per
    /// AppDomain) and draws them; mouse moves and clicks go to the visuals' target actions.
    /// Popovers are the canvas' own children, drawn above the visuals.
    /// </summary>
    public class Board : Canvas
    {
        private const string BACKGROUND_PROCESSOR_FILE_NAME = "Wellavan.Afterburner.BackgroundProcessor.exe";

        /// <summary>
        /// In drawing order: connectors, then threads and classes, then the visuals their
        /// BeforeLayout returned.
        /// </summary>
        private readonly List<BoardVisual> boardVisuals = new List<BoardVisual>();
        private Tuple<ICollection<AppDomainState>, ICollection<ThreadState>> model;
        private BackgroundWorker layoutWorker;
        private Size layoutSize;

        public Board()
        {
            // ThreadVisual reads this brush's color for its popovers' background.
            Background = Brushes.White;
        }

        /// <summary>
        /// Receives the layout's failures.
        /// </summary>
        public Action<Exception> ExceptionHandler { get; set; }

        /// <summary>
        /// The AppDomains and the (grouped) threads, with the global class and shared-object states
        /// the Analyzer built; null clears the board.
        /// </summary>
        public Tuple<ICollection<AppDomainState>, ICollection<ThreadState>> Model
        {
            get { return model; }
            set
            {
                model = value;
                Clear();
                if (model != null)
                {
                    Layout(CreateVisuals());
                }
            }
        }

        public void BringToFront(BoardVisual boardVisual)
        {
            // Visuals inside another visual (the shared objects of a class) keep their place.
            if (boardVisuals.Remove(boardVisual))
            {
                RemoveVisualChild(boardVisual);
                boardVisuals.Add(boardVisual);
                AddVisualChild(boardVisual);
            }
        }

        protected override int VisualChildrenCount
        {
            get { return boardVisuals.Count + base.VisualChildrenCount; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return index < boardVisuals.Count ? boardVisuals[index] : base.GetVisualChild(index - boardVisuals.Count);
        }

        /// <summary>
        /// The laid-out graph, grown by the room every popover takes when opened.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            base.MeasureOverride(constraint);
            var bounds = new Rect(layoutSize);
            Rect? engagedBounds = BoardVisual.EngagedBounds;
            if (engagedBounds != null && layoutWorker == null && PresentationSource.FromVisual(this) != null)
            {
                bounds.Union(new Rect(PointFromScreen(engagedBounds.Value.TopLeft), PointFromScreen(engagedBounds.Value.BottomRight)));
            }
            return new Size(bounds.Right, bounds.Bottom);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            TriggerVisuals(e.GetPosition(this), Trigger.Hover);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            TriggerVisuals(new Point(double.NaN, double.NaN), Trigger.Hover);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            TriggerVisuals(e.GetPosition(this), Trigger.Click);
        }

        /// <summary>
        /// The topmost visual hit at point is engaged (a click toggles it) and the topmost one
        /// with a primed action under point is primed; every other visual is disengaged and
        /// unprimed.
        /// </summary>
        private void TriggerVisuals(Point point, Trigger trigger)
        {
            bool engagedFound = false;
            bool primedFound = false;
            var visuals = new List<BoardVisual>();
            foreach (BoardVisual boardVisual in boardVisuals)
            {
                visuals.Add(boardVisual);
                foreach (Visual child in boardVisual.Children)
                {
                    visuals.Add((BoardVisual)child);
                }
            }
            for (int i = visuals.Count - 1; i >= 0; i--)
            {
                BoardVisual boardVisual = visuals[i];
                Trigger triggered = boardVisual.GetTriggersIfTriggered(point, trigger);
                bool engaged = (triggered & trigger) != 0 && !engagedFound;
                engagedFound |= engaged;
                if (trigger == Trigger.Click)
                {
                    boardVisual.IsClicked = engaged && !boardVisual.IsClicked;
                }
                else
                {
                    boardVisual.IsHovered = engaged;
                    bool primed = (triggered & Trigger.Prime) != 0 && !primedFound;
                    primedFound |= primed;
                    boardVisual.IsPrimed = primed;
                }
            }
        }

        private void Clear()
        {
            // A layout still running is dropped when it completes.
            layoutWorker = null;
            foreach (BoardVisual boardVisual in boardVisuals)
            {
                RemoveVisualChild(boardVisual);
            }
            boardVisuals.Clear();
            Children.Clear();
            ToolTip = null;
            FocusGroup.Reset();
            BoardVisual.ResetEngagedBounds();
            layoutSize = new Size();
            InvalidateMeasure();
        }

        /// <summary>
        /// Threads (a group of equivalent threads as one visual) and the visible classes are
        /// nodes. A thread's path through the classes gives thread connectors (a hidden class is
        /// passed over) and lanes in the classes; each shared object of a class gets a visual with
        /// the operations of every thread on it, and the visuals of one shared object in several
        /// classes are chained by shared-object connectors. Returns the nodes, then the connectors.
        /// </summary>
        private List<BoardVisual> CreateVisuals()
        {
            var nodeVisuals = new List<BoardVisual>();
            var connectorVisuals = new Dictionary<string, ConnectorVisual>();

            var threadVisuals = new Dictionary<object, ThreadVisual>();
            foreach (ThreadState threadState in model.Item2)
            {
                var threadGroupState = threadState as ThreadGroupState;
                ThreadVisual threadVisual = threadGroupState != null ? new ThreadGroupVisual(this, threadGroupState) : new ThreadVisual(this, threadState);
                nodeVisuals.Add(threadVisual);
                foreach (ThreadState memberThreadState in threadGroupState != null ? threadGroupState.ThreadStates : new[] { threadState })
                {
                    threadVisuals[memberThreadState.Key] = threadVisual;
                }
            }

            var classVisuals = new Dictionary<string, ClassVisual>();
            foreach (ClassState classState in ClassState.GlobalClasses.Values)
            {
                if (!classState.isHidden)
                {
                    var classVisual = new ClassVisual(this, classState);
                    classVisuals.Add(classState.Key, classVisual);
                    nodeVisuals.Add(classVisual);
                }
            }

            foreach (ThreadState threadState in model.Item2)
            {
                ThreadVisual threadVisual = threadVisuals[threadState.Key];
                // The visual each class node of the path stands at: its own or, for a hidden
                // class, the one its parent stands at.
                var pathVisuals = new Dictionary<ClassState, NodeVisual>();
                foreach (Common.Tuple<ClassState, ClassState> link in threadState)
                {
                    NodeVisual fromVisual;
                    if (link.Item1 == null || !pathVisuals.TryGetValue(link.Item1, out fromVisual))
                    {
                        fromVisual = threadVisual;
                    }
                    ClassVisual classVisual;
                    if (classVisuals.TryGetValue(link.Item2.GlobalClassState.Key, out classVisual))
                    {
                        AddThreadLane(threadVisual, classVisual);
                        string key = ThreadConnectorVisual.GetVisualKey(threadVisual.Focusable, fromVisual, classVisual);
                        if (!connectorVisuals.ContainsKey(key))
                        {
                            var threadConnectorVisual = new ThreadConnectorVisual(this, threadVisual, fromVisual, classVisual);
                            threadVisual.Focusable.AddBoardVisual(threadConnectorVisual);
                            connectorVisuals.Add(key, threadConnectorVisual);
                        }
                        pathVisuals[link.Item2] = classVisual;
                    }
                    else
                    {
                        pathVisuals[link.Item2] = fromVisual;
                    }
                }
            }

            var sharedObjectVisuals = new Dictionary<object, List<SharedObjectVisual>>();
            foreach (ClassVisual classVisual in classVisuals.Values)
            {
                foreach (SharedObjectState sharedObjectState in classVisual.ClassState)
                {
                    var sharedObjectGroupState = sharedObjectState as SharedObjectGroupState;
                    SharedObjectVisual sharedObjectVisual =
                        sharedObjectGroupState != null ? new SharedObjectGroupVisual(classVisual, sharedObjectGroupState) :
                        sharedObjectState is ThreadSharedObjectState ? new ThreadSharedObjectVisual(classVisual, (ThreadSharedObjectState)sharedObjectState) :
                        new SharedObjectVisual(classVisual, sharedObjectState);
                    classVisual.AddSharedObjectVisual(sharedObjectVisual);

                    foreach (ThreadState threadState in ThreadState.GlobalThreads.Values)
                    {
                        ThreadOperations threadOperations = sharedObjectState.GetThreadOperations(threadState.Key, classVisual.ClassState.Key);
                        if (threadOperations != null && threadOperations.Operations != Operation.None)
                        {
                            // A thread that is the target of an operation gets a lane here too.
                            AddThreadLane(threadVisuals[threadState.Key], classVisual);
                            sharedObjectVisual.AddThreadOperations(threadVisuals[threadState.Key], threadOperations);
                        }
                    }

                    foreach (SharedObjectState memberSharedObjectState in sharedObjectGroupState != null ? sharedObjectGroupState.SharedObjectStates : new[] { sharedObjectState })
                    {
                        sharedObjectVisual.AddFocusable(memberSharedObjectState, FocusGroup.Get(memberSharedObjectState.Key) ?? new FocusGroup(this, memberSharedObjectState.Key));
                        List<SharedObjectVisual> visuals;
                        if (!sharedObjectVisuals.TryGetValue(memberSharedObjectState.Key, out visuals))
                        {
                            sharedObjectVisuals.Add(memberSharedObjectState.Key, visuals = new List<SharedObjectVisual>());
                        }
                        visuals.Add(sharedObjectVisual);
                    }
                }
            }

            foreach (var pair in sharedObjectVisuals)
            {
                FocusGroup focusable = FocusGroup.Get(pair.Key);
                for (int i = 1; i < pair.Value.Count; i++)
                {
                    string key = SharedObjectConnectorVisual.GetVisualKey(pair.Value[i - 1], pair.Value[i - 1].ClassVisual, pair.Value[i], pair.Value[i].ClassVisual);
                    if (!connectorVisuals.ContainsKey(key))
                    {
                        var sharedObjectConnectorVisual = new SharedObjectConnectorVisual(this, pair.Value[i - 1], pair.Value[i]);
                        sharedObjectConnectorVisual.AddFocusable(focusable);
                        focusable.AddBoardVisual(sharedObjectConnectorVisual);
                        connectorVisuals.Add(key, sharedObjectConnectorVisual);
                    }
                }
            }

            nodeVisuals.AddRange(connectorVisuals.Values);
            return nodeVisuals;
        }

        /// <summary>
        /// The class redraws with the thread's focus, as its highlight follows the thread's.
        /// </summary>
        private static void AddThreadLane(ThreadVisual threadVisual, ClassVisual classVisual)
        {
            classVisual.AddThreadVisual(threadVisual);
            threadVisual.Focusable.AddBoardVisual(classVisual);
        }

        /// <summary>
        /// Builds the graph from the visuals (nodes first, as the edges name them), hands it to the
        /// BackgroundProcessor through Common.Utils.TempFilePath and, when the laid-out graph comes
        /// back the same way, places and draws the visuals. An Exception coming back instead goes
        /// to the ExceptionHandler.
        /// </summary>
        private void Layout(List<BoardVisual> visuals)
        {
            var graph = new VizGraph();
            foreach (AppDomainState appDomainState in model.Item1)
            {
                graph.Subgraphs[appDomainState.Name] = new VizGraph();
            }
            var addedVisuals = new List<BoardVisual>();
            foreach (BoardVisual boardVisual in visuals)
            {
                addedVisuals.AddRange(boardVisual.BeforeLayout(graph));
            }
            visuals.AddRange(addedVisuals);
            // Connectors are drawn below the nodes.
            boardVisuals.AddRange(visuals.FindAll(boardVisual => boardVisual is ConnectorVisual));
            boardVisuals.AddRange(visuals.FindAll(boardVisual => !(boardVisual is ConnectorVisual)));
            foreach (BoardVisual boardVisual in boardVisuals)
            {
                AddVisualChild(boardVisual);
            }

            var formatter = new BinaryFormatter();
            using (var output = new FileStream(CommonUtils.TempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                formatter.Serialize(output, graph);
            }

            var worker = layoutWorker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                var startInfo = new ProcessStartInfo(Path.Combine(CommonUtils.InstallationPath, BACKGROUND_PROCESSOR_FILE_NAME));
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                }
                using (var input = new FileStream(CommonUtils.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    e.Result = formatter.Deserialize(input);
                }
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                if (worker != layoutWorker)
                {
                    return;
                }
                layoutWorker = null;
                Exception exception = e.Error ?? e.Result as Exception;
                if (exception != null)
                {
                    if (ExceptionHandler != null)
                    {
                        ExceptionHandler(exception);
                    }
                    return;
                }
                CopyLayout((VizGraph)e.Result, graph);
                // A node's new transform draws its connectors; the other visuals are drawn after.
                foreach (BoardVisual boardVisual in visuals)
                {
                    boardVisual.AfterLayout();
                    boardVisual.RaiseOnTransformChanged();
                }
                foreach (BoardVisual boardVisual in visuals)
                {
                    if (!(boardVisual is ConnectorVisual))
                    {
                        boardVisual.Draw();
                    }
                }
                InvalidateMeasure();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The laid-out graph is a copy: node positions go over by name, edge points by order
        /// (the serialized graph keeps it). layoutSize takes the nodes' extent.
        /// </summary>
        private void CopyLayout(VizGraph laidOutGraph, VizGraph graph)
        {
            var laidOutNodes = new Dictionary<string, VizNode>();
            foreach (VizNode node in GetNodes(laidOutGraph))
            {
                laidOutNodes[node.Name] = node;
            }
            foreach (VizNode node in GetNodes(graph))
            {
                node.Pos = laidOutNodes[node.Name].Pos;
                layoutSize.Width = Math.Max(layoutSize.Width, node.Pos.X + node.Size.Width / 2);
                layoutSize.Height = Math.Max(layoutSize.Height, node.Pos.Y + node.Size.Height / 2);
            }
            for (int i = 0; i < graph.Edges.Count; i++)
            {
                graph.Edges[i].Points = laidOutGraph.Edges[i].Points;
                graph.Edges[i].StartPoint = laidOutGraph.Edges[i].StartPoint;
                graph.Edges[i].EndPoint = laidOutGraph.Edges[i].EndPoint;
            }
        }

        private static IEnumerable<VizNode> GetNodes(VizGraph graph)
        {
            foreach (VizNode node in graph.Nodes)
            {
                yield return node;
            }
            foreach (VizGraph subgraph in graph.Subgraphs.Values)
            {
                foreach (VizNode node in GetNodes(subgraph))
                {
                    yield return node;
                }
            }
        }
    }
}
