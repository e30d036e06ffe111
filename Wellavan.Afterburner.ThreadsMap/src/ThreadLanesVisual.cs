/*
 * Paints one vertical lane per thread of a class visual. Each lane is a 20-wide band centered on
 * the thread's offset, with triangular caps whose tips reach y=0 and y=Height. Lane fills
 * alternate between two shades in enumeration order, switch to a darker fill while the lane's
 * target action is primed, and get an outline while the thread's Focusable is focused.
 * Highlighting follows the owning class visual.
 */
using System.Windows;
using System.Windows.Media;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class ThreadLanesVisual : BoardVisual
    {
        private static readonly SolidColorBrush evenThreadBrush = new SolidColorBrush(Colors.Black) { Opacity = 0.1 };
        private static readonly Pen evenThreadPen = new Pen(new SolidColorBrush(Colors.Black) { Opacity = 0.16 }, 1);
        private static readonly SolidColorBrush oddThreadBrush = new SolidColorBrush(Colors.Black) { Opacity = 0.06 };
        private static readonly Pen oddThreadPen = new Pen(new SolidColorBrush(Colors.Black) { Opacity = 0.12 }, 1);
        private static readonly Pen threadPen = new Pen(new SolidColorBrush(Colors.Black) { Opacity = 0.5 }, 1);
        private static readonly SolidColorBrush primedThreadBrush = new SolidColorBrush(Colors.Black) { Opacity = 0.15 };

        static ThreadLanesVisual()
        {
            evenThreadBrush.Freeze();
            evenThreadPen.Freeze();
            oddThreadBrush.Freeze();
            oddThreadPen.Freeze();
            threadPen.Freeze();
            primedThreadBrush.Freeze();
        }

        private readonly ClassVisual classVisual;
        private readonly string key;
        /// <summary>
        /// These are the heights of the top and bottom caps. The rectangular body spans between
        /// them.
        /// </summary>
        private readonly double topOffset;
        private readonly double bottomOffset;

        public ThreadLanesVisual(ClassVisual classVisual, double topOffset, double bottomOffset)
            : base(classVisual.Board)
        {
            this.classVisual = classVisual;
            // The key is derived from the class key, giving one lanes visual per class visual.
            this.key = "ThreadLanesVisual:" + classVisual.Key;
            this.topOffset = topOffset;
            this.bottomOffset = bottomOffset;
        }

        public override string Key
        {
            get { return key; }
        }

        protected override void DrawInternal(DrawingContext dc)
        {
            // The index counts lanes in ThreadLaneInfos enumeration order, so that order decides
            // which lanes get the even or odd shade.
            int index = 0;
            foreach (var threadInfo in classVisual.ThreadLaneInfos)
            {
                ThreadVisual threadVisual = threadInfo.Key;
                double offset = threadInfo.Value.Offset;
                TargetAction targetAction = threadInfo.Value.TargetAction;
                SolidColorBrush brush;
                // A primed lane overrides the alternating shade.
                if (targetAction != null && targetAction.IsPrimed)
                {
                    brush = primedThreadBrush;
                }
                else
                {
                    brush = (index % 2 == 0) ? evenThreadBrush : oddThreadBrush;
                }
                // A null pen draws no stroke, so unfocused lanes are filled only.
                Pen pen = threadVisual.Focusable.Focused ? threadPen : null;

                // The guidelines snap the lane's left, right, top and bottom edges to device
                // pixels. For example, offset 50 gives x guidelines at 40.5 and 60.5.
                GuidelineSet gs = new GuidelineSet();
                gs.GuidelinesX.Add(offset - 10 + 0.5);
                gs.GuidelinesX.Add(offset - 10 + 20 + 0.5);
                gs.GuidelinesY.Add(topOffset + 0.5);
                gs.GuidelinesY.Add(Height - bottomOffset + 0.5);

                dc.PushGuidelineSet(gs);
                // For example, with offset 50, topOffset 10, bottomOffset 10 and Height 100, the
                // top cap is (40,10),(50,0),(60,10). The body is x 40..60, y 10..90, and the
                // bottom cap is (40,90),(50,100),(60,90).
                dc.DrawGeometry(brush, pen, createTriangleGeometry(offset - 10, topOffset, offset, 0, offset + 10, topOffset));
                dc.DrawGeometry(brush, pen, createRectangleGeometry(offset - 10, topOffset, 20, Height - topOffset - bottomOffset));
                dc.DrawGeometry(brush, pen, createTriangleGeometry(offset - 10, Height - bottomOffset, offset, Height, offset + 10, Height - bottomOffset));
                dc.Pop();

                ++index;
            }
        }

        public override bool Highlighted
        {
            get { return classVisual.Highlighted; }
        }

        /// <summary>
        /// The figure is filled but not closed, so only its two slanted sides are stroked. The base
        /// that touches the rectangle gets no line.
        /// </summary>
        private Geometry createTriangleGeometry(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            StreamGeometry streamGeometry = new StreamGeometry();

            using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                streamGeometryContext.BeginFigure(new Point(x1, y1), true, false);
                streamGeometryContext.LineTo(new Point(x2, y2), true, true);
                streamGeometryContext.LineTo(new Point(x3, y3), true, true);
            }

            // The geometry is rebuilt on each draw. Freezing makes it immutable before handing it
            // to the drawing context.
            streamGeometry.Freeze();

            return streamGeometry;
        }

        private Geometry createRectangleGeometry(double x, double y, double width, double height)
        {
            StreamGeometry streamGeometry = new StreamGeometry();

            using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                // The top and bottom segments are unstroked, so the outline runs only down the
                // sides. The lane shows no seam where the caps meet the body.
                streamGeometryContext.BeginFigure(new Point(x, y), true, true);
                streamGeometryContext.LineTo(new Point(x + width, y), false, true);
                streamGeometryContext.LineTo(new Point(x + width, y + height), true, true);
                streamGeometryContext.LineTo(new Point(x, y + height), false, true);
            }

            streamGeometry.Freeze();

            return streamGeometry;
        }
    }
}
