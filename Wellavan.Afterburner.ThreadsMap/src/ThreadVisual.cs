/*
 * Draws one thread as a graph node, with a description label on top and a pink circle below it
 * carrying icons for the thread's type flags. The constructor builds the label, with a click menu
 * when the label is truncated, along with the preferred size, the icon drawing and a Focusable
 * keyed by this visual. BeforeLayout adds a GraphViz MRecord node with one thread lane. It also
 * registers a click target that toggles focus and a tooltip listing the type names. AfterLayout
 * centers the visual on the GraphViz position. Subclasses override the glyph, hit rectangles and
 * description items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class ThreadVisual : NodeVisual, IComparable<ThreadVisual>
    {
        public readonly Runtime.Features.ThreadsMap.ThreadState ThreadState;

        protected static readonly SolidColorBrush brush;
        protected static readonly SolidColorBrush primedBrush;
        protected static readonly Pen pen;
        private static readonly BitmapImage constructStartBitmap;
        private static readonly BitmapImage guiBitmap;
        private static readonly BitmapImage poolBitmap;
        private static readonly BitmapImage gcBitmap;
        private static readonly BitmapImage backgroundBitmap;
        /// <summary>
        /// GetThreadTypeTooltip indexes this map for every set flag. A set flag without an entry
        /// would throw KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<ThreadType, string> threadTypeTooltips;

        protected const double RADIUS_X = 16;
        protected const double RADIUS_Y = 16;
        private const double PADDING_Y = 5;

        private readonly PartialLabel descriptionLabel;
        private readonly Drawing threadTypeDrawing;
        private readonly TranslateTransform glyphTransform;

        /// <summary>
        /// These stay null until BeforeLayout runs, which is why IsPrimedInternal checks for null.
        /// </summary>
        protected TargetAction tooltipAction;
        protected TargetAction focusableAction;

        static ThreadVisual()
        {
            // The icons are loaded once per process from absolute URIs and then frozen, so every
            // instance shares them.
            constructStartBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "ConstructStart.png", UriKind.Absolute));
            guiBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "GUI.png", UriKind.Absolute));
            poolBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Pool.png", UriKind.Absolute));
            gcBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "GC.png", UriKind.Absolute));
            backgroundBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Background.png", UriKind.Absolute));
            threadTypeTooltips = new Dictionary<ThreadType, string>()
            {
                { ThreadType.Constructed, "Custom-constructed" },
                { ThreadType.GUI, "GUI" },
                { ThreadType.Pool, "Pool" },
                { ThreadType.GC, "Garbage collector" },
                { ThreadType.Background, "Background" }
            };

            // The base fill is opaque (255,200,200). The primed fill scales each channel by 0.9
            // and truncates: R 229.5 becomes 229, and G and B become 180.
            Color color = new Color();
            color.A = 255;
            color.R = 255;
            color.G = 200;
            color.B = 200;

            brush = new SolidColorBrush(color);
            brush.Freeze();
            primedBrush = new SolidColorBrush(new Color() { A = color.A, R = (byte)(color.R * 0.9), G = (byte)(color.G * 0.9), B = (byte)(color.B * 0.9) });
            primedBrush.Freeze();
            pen = new Pen(Brushes.Black, 0.7);
            pen.Freeze();

            constructStartBitmap.Freeze();
            guiBitmap.Freeze();
            poolBitmap.Freeze();
            gcBitmap.Freeze();
            backgroundBitmap.Freeze();
        }

        public ThreadVisual(Board board, Runtime.Features.ThreadsMap.ThreadState threadState)
            : base(board)
        {
            this.ThreadState = threadState;

            // This virtual call runs inside the constructor. Overrides can use ThreadState, which
            // is already assigned, but none of their own fields.
            IList<FormattedText> formattedDescriptionItems = CreateDescriptionItems();
            descriptionLabel = new PartialLabel(formattedDescriptionItems, 0, 0);
            // The label size is rounded up to whole units so later layout math works on integers.
            DescriptionLabelSize = new Size(Math.Ceiling(descriptionLabel.Width), Math.Ceiling(descriptionLabel.Height));//HACK
            if (descriptionLabel.IsPartial)
            {
                // A menu action is added only when the label is truncated. The lambda builds the
                // full menu lazily on click. Board.Background must be a SolidColorBrush or the
                // cast throws.
                descriptionLabel.TargetAction = AddTargetAction(new Rect(0, 0, DescriptionLabelSize.Width, DescriptionLabelSize.Height), DescriptionMenu.GetSize(formattedDescriptionItems), () => CreateDescriptionMenu(formattedDescriptionItems), ((SolidColorBrush)Board.Background).Color, Trigger.Click);
            }

            // Width is at least the 32 circle diameter, and height is the label plus the circle.
            preferredWidth = Math.Max(32, DescriptionLabelSize.Width);
            preferredHeight = DescriptionLabelSize.Height + 32;//HACK

            // The 16x16 icon area is centered inside the 32x32 circle.
            Rect rect = new Rect(8, 8, 16, 16);//HACK
            threadTypeDrawing = getThreadTypeDrawing(rect);

            // This shifts the glyph below the label, so glyph code can draw from (0,0).
            glyphTransform = new TranslateTransform(0, DescriptionLabelSize.Height);
            glyphTransform.Freeze();

            // Key depends only on ThreadState, which is already set, so the Focusable receives the
            // final key.
            this.Focusable = new Focusable(this.Board, Key);
            this.Focusable.AddBoardVisual(this);
        }

        public Focusable Focusable { get; private set; }

        public override string Key
        {
            get { return GetVisualKey(ThreadState); }
        }

        public override List<BoardVisual> BeforeLayout(GraphVizNet.VizGraph graph)
        {
            List<BoardVisual> addedVisuals = base.BeforeLayout(graph);

            Node = new GraphVizNet.VizNode();
            Node.Name = Key;
            Node.Size = new Size(Width, Height);
            // One lane is declared, named by this key, at x = RADIUS_X, which is the circle's
            // horizontal center.
            Node.ThreadLanes = new List<System.Tuple<string, double>>{ new System.Tuple<string, double>(Key, RADIUS_X) };
            Node.Shape = GraphVizNet.VizNodeShape.MRecord;
            graph.Nodes.Add(Node);

            // FocusableRect is virtual, so the group subclass limits clicks to its stack instead
            // of the whole visual.
            focusableAction = AddTargetAction(FocusableRect, Focusable.ToggleFocus, Trigger.Click);

            string tooltip = GetThreadTypeTooltip();
            // A thread with no type flags gets no tooltip target.
            if (tooltip != null)
            {
                tooltipAction = AddTargetTooltip(TooltipRect, tooltip);
            }

            return addedVisuals;
        }

        public override void AfterLayout()
        {
            // GraphViz gives the node's center. Subtracting half the size gives the top-left
            // corner, which is then floored and offset by 0.5. For example, Pos.X 100 with Width
            // 33 gives floor(83.5)+0.5 = 83.5.
            Transform = new TranslateTransform(Math.Floor(Node.Pos.X - Width / 2) + 0.5, Math.Floor(Node.Pos.Y - Height / 2) + 0.5);
            Transform.Freeze();
        }

        protected override void DrawInternal(DrawingContext dc)
        {
            descriptionLabel.Draw(dc);

            dc.PushTransform(glyphTransform);
            DrawGlyph(dc);
            dc.Pop();
        }

        protected virtual void DrawGlyph(DrawingContext dc)
        {
            // A circle centered at (16,16) with radius 16 fills the 0..32 square. The fill darkens
            // while either action is primed.
            dc.DrawEllipse(IsPrimedInternal ? primedBrush : brush, pen, new Point(RADIUS_X, RADIUS_Y), RADIUS_X, RADIUS_Y);
            dc.DrawDrawing(threadTypeDrawing);
        }

        protected Size DescriptionLabelSize { get; private set; }

        protected virtual Rect TooltipRect
        {
            get
            {
                // This matches the icon area (8,8,16,16) in glyph coordinates, converted into
                // visual coordinates by adding the glyph shift.
                return new Rect(8 + glyphTransform.X, 8 + glyphTransform.Y, 16, 16);
            }
        }

        protected virtual Rect FocusableRect
        {
            get
            {
                return new Rect(0, 0, Width, Height);
            }
        }

        protected bool IsPrimedInternal
        {
            get
            {
                // && binds tighter than ||, so this reads as "tooltip primed, or focus action
                // primed".
                return tooltipAction != null && tooltipAction.IsPrimed || focusableAction != null && focusableAction.IsPrimed;
            }
        }

        public override bool Highlighted
        {
            get { return Focusable.Highlighted; }
        }

        protected UIElement CreateDescriptionMenu(IList<FormattedText> descriptionItems)
        {
            IList<DescriptionMenu.ItemInfo> descriptionMenuItems = new List<DescriptionMenu.ItemInfo>();
            foreach (FormattedText descriptionItem in descriptionItems)
            {
                descriptionMenuItems.Add(new DescriptionMenu.ItemInfo(descriptionItem, null));
            }

            return new DescriptionMenu(descriptionMenuItems);
        }

        protected virtual IList<FormattedText> CreateDescriptionItems()
        {
            // A single thread yields exactly one item. The group subclass returns one item per
            // member thread.
            return new List<FormattedText>() { CreateDescriptionItem(ThreadState) };
        }

        protected static FormattedText CreateDescriptionItem(Runtime.Features.ThreadsMap.ThreadState threadState)
        {
            StringBuilder descriptionString = new StringBuilder();
            IList<int> boldStartIndices = new List<int>();
            IList<int> boldLengths = new List<int>();
            IList<FontDecoration> fontDecorations = new List<FontDecoration>();

            // The name is preferred, and the numeric id is used only when the name is null or
            // empty.
            if (string.IsNullOrEmpty(threadState.ThreadName) == false)
            {
                Utils.AppendDescriptionItemValue(descriptionString, "Name", threadState.ThreadName, boldStartIndices, boldLengths, fontDecorations);
            }
            else
            {
                Utils.AppendDescriptionItemValue(descriptionString, "Id", threadState.ThreadId.ToString(), boldStartIndices, boldLengths, fontDecorations);
            }

            // Creator and ThreadStart appear together, and only when the constructing class is
            // known.
            if (string.IsNullOrEmpty(threadState.ConstructingClassName) == false)
            {
                Utils.AppendDescriptionItemValue(descriptionString, "Creator", threadState.ConstructingClassName, boldStartIndices, boldLengths, fontDecorations);
                Utils.AppendDescriptionItemValue(descriptionString, "ThreadStart", threadState.FirstEntryMethodName, boldStartIndices, boldLengths, fontDecorations);
            }

            // N/A is the fallback when nothing was appended, so the label is never blank.
            if (descriptionString.Length == 0)
            {
                descriptionString.Append("N/A");
            }

            FormattedText formattedText = Utils.GetFormattedText(descriptionString.ToString());
            Utils.ApplyFontDecorations(formattedText, boldStartIndices, boldLengths, fontDecorations);
            return formattedText;
        }

        public int CompareTo(ThreadVisual other)
        {
            // Ordering uses the string keys. A key that isn't a string becomes null via "as", and
            // the call then throws.
            return (ThreadState.Key as string).CompareTo(other.ThreadState.Key as string);
        }

        public static string GetVisualKey(Runtime.Features.ThreadsMap.ThreadState threadState)
        {
            return "ThreadVisual:" + threadState.Key;
        }

        private Drawing getThreadTypeDrawing(Rect rect)
        {
            List<BitmapImage> bitmaps = new List<BitmapImage>();
            // Each set flag adds its icon in this fixed order. The merged drawing fits all of them
            // into rect.
            if ((ThreadState.ThreadType & ThreadType.Constructed) != 0)
            {
                bitmaps.Add(constructStartBitmap);
            }
            if ((ThreadState.ThreadType & ThreadType.GUI) != 0)
            {
                bitmaps.Add(guiBitmap);
            }
            if ((ThreadState.ThreadType & ThreadType.Pool) != 0)
            {
                bitmaps.Add(poolBitmap);
            }
            if ((ThreadState.ThreadType & ThreadType.GC) != 0)
            {
                bitmaps.Add(gcBitmap);
            }
            if ((ThreadState.ThreadType & ThreadType.Background) != 0)
            {
                bitmaps.Add(backgroundBitmap);
            }

            return Utils.mergeImages(rect, bitmaps.ToArray());
        }

        protected string GetThreadTypeTooltip()
        {
            StringBuilder tooltipBuilder = new StringBuilder();
            // Each single-bit value from 1<<1 up to 1<<31 is tested. Names are joined with "\r\n"
            // in increasing bit order.
            for (int i = 1; i < 32; i++)
            {
                ThreadType threadType = (ThreadType)Enum.ToObject(typeof(ThreadType), 1 << i);
                if ((ThreadState.ThreadType & threadType) != 0)
                {
                    if (tooltipBuilder.Length > 0)
                    {
                        tooltipBuilder.Append("\r\n");
                    }
                    tooltipBuilder.Append(threadTypeTooltips[threadType]);
                }
            }

            // Returning null, rather than an empty string, is what makes BeforeLayout skip the
            // tooltip.
            if (tooltipBuilder.Length == 0)
            {
                return null;
            }

            return tooltipBuilder.ToString();
        }
    }
}
