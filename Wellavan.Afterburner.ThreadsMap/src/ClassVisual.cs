/*
 * Draws one class as a rounded yellow box on the board and feeds its size and lane positions into
 * a GraphViz layout. Threads are registered through AddThreadVisual and shared objects through
 * AddSharedObjectVisual before BeforeLayout runs. BeforeLayout then stacks the shared objects,
 * sizes the box, builds the VizNode with its object and thread lanes, and adds a click target for
 * each thread lane. AfterLayout turns the node's computed centre into a transform that it shares
 * with the thread lanes overlay. DrawInternal paints the box, the name, the children and that
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Media;

using GraphVizNet;

using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.ThreadsMap {
	class ClassVisual : NodeVisual {
		public readonly ClassState ClassState;

		private const double CORNER_RADIUS = 5;
		private const double PADDING_X = 5;
		private const double PADDING_Y = 5;
		private const double THREAD_WEAVE_SPACING_Y = 15;
		private const double SHARED_OBJECT_SPACING_Y = 10;
		private static readonly SolidColorBrush brush;
		private static readonly Pen pen;

		private readonly FormattedText formattedName;
		private readonly double formattedNameYOffset;

		private readonly ThreadLanesVisual threadLanesVisual;

		public ClassVisual(Board board, ClassState classState)
			: base(board) {
			ClassState = classState;
			formattedName = Utils.GetFormattedText(ClassState.NamespaceAndNestedName);
			// The content area starts below the name: the name's height rounded up, plus padding
			// above and below. Shared objects and the lanes overlay both start at this offset.
			formattedNameYOffset = PADDING_Y + Math.Ceiling(formattedName.Height) + PADDING_Y;

			ThreadLaneInfos = new Dictionary<ThreadVisual, ThreadLaneInfo>();
			threadLanesVisual = new ThreadLanesVisual(this, formattedNameYOffset, PADDING_X);
		}

		public void AddThreadVisual(ThreadVisual threadVisual) {
			// Each new thread gets a lane 20 units right of the previous one (spacing 15 plus 5),
			// starting at 40, so the first is at 40 and the second at 60. A thread already present
			// keeps its lane.
			if (!ThreadLaneInfos.ContainsKey(threadVisual)) {
				ThreadLaneInfos.Add(threadVisual, new ThreadLaneInfo(40 + ThreadLaneInfos.Count * (THREAD_WEAVE_SPACING_Y + 5)));
			}
		}

		public void AddSharedObjectVisual(SharedObjectVisual sharedObjectVisual) {
			Children.Add(sharedObjectVisual);
		}

		public Dictionary<ThreadVisual, ThreadLaneInfo> ThreadLaneInfos { get; private set; }

		public double SharedObjectOffset {
			get {
				return PADDING_X;
			}
		}

		public override void BringToFront(BoardVisual boardVisual) {
			Board.BringToFront(boardVisual);

			// The thread lanes overlay is raised after the given visual, so it is brought forward
			// last.
			Board.BringToFront(threadLanesVisual);
		}

		public override string Key {
			get { return GetVisualKey(ClassState); }
		}

		public override List<BoardVisual> BeforeLayout(VizGraph graph) {
			List<BoardVisual> childrenRequireLayout = base.BeforeLayout(graph);

			// Plain shared objects come first in their original order, and
			// ThreadSharedObjectVisual instances follow them. The insert index marks the end of
			// the first group.
			IList<SharedObjectVisual> sharedObjectVisuals = new List<SharedObjectVisual>(Children.Count);
			int sharedObjectVisualInsertIndex = 0;
			foreach (SharedObjectVisual sharedObjectVisual in Children) {
				if (sharedObjectVisual is ThreadSharedObjectVisual) {
					sharedObjectVisuals.Add(sharedObjectVisual);
				}
				else {
					sharedObjectVisuals.Insert(sharedObjectVisualInsertIndex++, sharedObjectVisual);
				}
			}

			// Children is refilled in the new order by the loop below.
			Children.Clear();

			List<Tuple<string, double>> objectLanesData = new List<Tuple<string, double>>();
			var threadLaneCount = ThreadLaneInfos.Count;
			// This is the minimum width that fits the lanes: 80 plus 20 per thread, so 3 threads
			// give 140.
			var threadLanesWidth = 80 + threadLaneCount * (THREAD_WEAVE_SPACING_Y + 5);
			preferredWidth = formattedName.Width + PADDING_X * 2;
			if (preferredWidth < threadLanesWidth) {
				preferredWidth = threadLanesWidth;
			}
			// The height starts with the name area, one spacing gap between each pair of objects,
			// and the bottom padding. The loop adds each object's height. With no objects the
			// height is just the name area plus padding.
			preferredHeight = formattedNameYOffset + (sharedObjectVisuals.Count == 0 ? 0 : sharedObjectVisuals.Count - 1) * SHARED_OBJECT_SPACING_Y + PADDING_Y;

			double offsetY = formattedNameYOffset;
			foreach (var sharedObjectVisual in sharedObjectVisuals) {
				Children.Add(sharedObjectVisual);
				sharedObjectVisual.Transform = new TranslateTransform(PADDING_X, offsetY);
				sharedObjectVisual.Transform.Freeze();
				childrenRequireLayout.AddRange(sharedObjectVisual.BeforeLayout(graph));
				// Each object lane is recorded at the vertical centre of its object, in box
				// coordinates.
				objectLanesData.Add(Tuple.Create(sharedObjectVisual.Key, offsetY + sharedObjectVisual.Height / 2));

				double width = sharedObjectVisual.Width + PADDING_X * 2;
				if (preferredWidth < width) {
					preferredWidth = width;
				}
				offsetY += sharedObjectVisual.Height + SHARED_OBJECT_SPACING_Y;

				preferredHeight += sharedObjectVisual.Height;
			}
			// This second pass runs after every object has had a chance to widen the box, and
			// stretches all of them to the final inner width.
			foreach (var sharedObjectVisual in sharedObjectVisuals) {
				sharedObjectVisual.Width = Width - PADDING_X * 2;
			}

			Node = new VizNode();
			Node.Name = Key;
			Node.Size = new Size(Width, Height);
			Node.ObjectLanes = objectLanesData;
			// Thread lanes are passed sorted by horizontal offset, which is the order in which the
			// threads were added.
			Node.ThreadLanes = new List<Tuple<string, double>>(from pair in ThreadLaneInfos orderby pair.Value.Offset select Tuple.Create(pair.Key.Key, pair.Value.Offset));
			Node.Shape = VizNodeShape.Box;
			// The node goes into its app domain's subgraph when one exists, and into the top-level
			// graph otherwise.
			if (graph.Subgraphs.TryGetValue(ClassState.AppDomainName, out var appDomainSubgraph)) {
				appDomainSubgraph.Nodes.Add(Node);
			} else {
				graph.Nodes.Add(Node);
			}

			foreach (var pair in ThreadLaneInfos) {
				// Each lane gets a 20-unit-wide click strip centred on it and spanning the box
				// height. A click toggles that thread's focus and redraws the lanes overlay.
				pair.Value.TargetAction = AddTargetAction(new Rect(pair.Value.Offset - 10, 0, 20, Height), pair.Key.Focusable.ToggleFocus, Trigger.Click, threadLanesVisual);
			}

			threadLanesVisual.Width = Width;
			threadLanesVisual.Height = Height;
			childrenRequireLayout.Add(threadLanesVisual);

			return childrenRequireLayout;
		}

		public override void AfterLayout() {
			// Node.Pos is the node's centre, so half the size is subtracted to get the top-left
			// corner. Flooring and adding .5 puts the 1-unit pen on pixel centres: a centre X of
			// 100.3 with a width of 40 gives 80.5.
			Transform = new TranslateTransform(Math.Floor(Node.Pos.X - Width / 2) + .5, Math.Floor(Node.Pos.Y - Height / 2) + .5);
			Transform.Freeze();

			foreach (SharedObjectVisual sharedObjectVisual in Children) {
				sharedObjectVisual.AfterLayout();
			}

			// The overlay shares the box transform, so the lanes stay aligned with the box.
			threadLanesVisual.Transform = Transform;
		}

		protected override void DrawInternal(DrawingContext dc) {
			// Guidelines on the box edges snap the outline of the rounded rectangle to device
			// pixels.
			GuidelineSet guidelineSet = new GuidelineSet();
			guidelineSet.GuidelinesX.Add(0.5);
			guidelineSet.GuidelinesX.Add(Width + 0.5);
			guidelineSet.GuidelinesY.Add(0.5);
			guidelineSet.GuidelinesY.Add(Height + 0.5);
			dc.PushGuidelineSet(guidelineSet);

			dc.DrawRoundedRectangle(brush, pen, new Rect(0, 0, Width, Height), CORNER_RADIUS, CORNER_RADIUS);

			dc.Pop(); //guidelineSet

			//Draw the name
			dc.DrawText(formattedName, new Point(PADDING_X, PADDING_Y));

			foreach (BoardVisual child in Children) {
				child.Draw();
			}

			// The lanes overlay is drawn after the children, so the lanes appear over the shared
			// objects.
			threadLanesVisual.Draw();
		}

		public override bool Highlighted {
			get {
				// A class counts as highlighted when any of its threads is highlighted.
				foreach (ThreadVisual threadVisual in ThreadLaneInfos.Keys) {
					if (threadVisual.Highlighted) {
						return true;
					}
				}

				return false;
			}
		}

		public static SolidColorBrush Brush {
			get { return ClassVisual.brush; }
		}

		static ClassVisual() {
			ClassVisual.brush = Brushes.LightYellow;
			ClassVisual.brush.Freeze();

			ClassVisual.pen = new Pen(Brushes.Black, 1);
			ClassVisual.pen.Freeze();
		}

		public static string GetVisualKey(ClassState classState) {
			return string.Format("ClassVisual:{0}", classState.Key);
		}

		/// <summary>
		/// Holds a thread's horizontal offset within the box and the click target that BeforeLayout
		/// creates for that lane.
		/// </summary>
		public class ThreadLaneInfo {
			public ThreadLaneInfo(double offset) {
				Offset = offset;
			}

			public double Offset { get; private set; }
			public TargetAction TargetAction { get; set; }
		}
	}
}
