/*
 * Draws one shared synchronization object as a strip inside a class visual on the board, with one
 * operation icon per thread placed on that thread's lane. Callers first feed per-thread operations
 * through AddThreadOperations, which stores or merges them in threadInfos. BeforeLayout then turns
 * that data into tooltips, click targets and preferredWidth. AfterLayout reads the lane offsets
 * from ClassVisual to add focus-toggle fields, and DrawInternal renders the box, header and cached
 * icons. A static constructor loads and freezes the bitmaps and brushes that every instance
 * shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using Utils = Wellavan.Afterburner.ThreadsMap.Utils;

namespace Wellavan.Afterburner.ThreadsMap
{
    /// <summary>
    /// Each lane lookup goes through ClassVisual.ThreadLaneInfos, so every ThreadVisual added here
    /// must already have a lane in that class visual.
    /// </summary>
    internal class SharedObjectVisual : BoardVisual
    {
        #region Static Public Methods

        /// <summary>
        /// Joins the class key and the shared object key, so the same shared object shown under two
        /// different class visuals gets two distinct visual keys.
        /// </summary>
        public static string GetVisualKey(ClassState classState, SharedObjectState sharedObjectState)
        {
            return "SharedObjectVisual:" + classState.Key + "-" + sharedObjectState.Key;
        }

        #endregion

        #region Static Constructor

        /// <summary>
        /// Loads every icon as an absolute URI under Utils.BITMAPS_PATH and freezes all of them
        /// together with the brushes and the pen. Frozen WPF Freezables are read-only, so one set
        /// can be shared by all instances.
        /// </summary>
        static SharedObjectVisual()
        {
            SharedObjectVisual.oneLine = Utils.GetFormattedText("Test");
            SharedObjectVisual.autoEventBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "AutoEvent.png", UriKind.Absolute));
            SharedObjectVisual.eventBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Event.png", UriKind.Absolute));
            SharedObjectVisual.manualEventBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "ManualEvent.png", UriKind.Absolute));
            SharedObjectVisual.monitorBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Monitor.png", UriKind.Absolute));
            SharedObjectVisual.mutexBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Mutex.png", UriKind.Absolute));
            SharedObjectVisual.readerWriterBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "ReaderWriter.png", UriKind.Absolute));
            SharedObjectVisual.readerWriterSlimBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "ReaderWriterSlim.png", UriKind.Absolute));
            SharedObjectVisual.semaphoreBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Semaphore.png", UriKind.Absolute));
            SharedObjectVisual.threadBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Thread.png", UriKind.Absolute));
            SharedObjectVisual.unknownBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Unknown.png", UriKind.Absolute));

            SharedObjectVisual.lockBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Lock.png", UriKind.Absolute));
            SharedObjectVisual.waitBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Wait.png", UriKind.Absolute));
            SharedObjectVisual.pulseBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Pulse.png", UriKind.Absolute));
            SharedObjectVisual.pulseAllBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "PulseAll.png", UriKind.Absolute));
            SharedObjectVisual.releaseBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Release.png", UriKind.Absolute));
            SharedObjectVisual.setBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Set.png", UriKind.Absolute));
            SharedObjectVisual.waitAllBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "WaitAll.png", UriKind.Absolute));
            SharedObjectVisual.waitAnyBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "WaitAny.png", UriKind.Absolute));
            SharedObjectVisual.readBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Read.png", UriKind.Absolute));
            SharedObjectVisual.writeBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Write.png", UriKind.Absolute));
            SharedObjectVisual.resetBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Reset.png", UriKind.Absolute));
            SharedObjectVisual.joinBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Join.png", UriKind.Absolute));
            SharedObjectVisual.constructBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Construct.png", UriKind.Absolute));
            SharedObjectVisual.startBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Start.png", UriKind.Absolute));
            SharedObjectVisual.constructStartBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "ConstructStart.png", UriKind.Absolute));
            SharedObjectVisual.interruptBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Interrupt.png", UriKind.Absolute));
            SharedObjectVisual.abortBitmap = new BitmapImage(new Uri(Utils.BITMAPS_PATH + "Abort.png", UriKind.Absolute));

            // GetOperationTooltip looks up each set single-bit Operation in this map. Every flag
            // that can occur needs an entry, because the dictionary indexer throws
            // KeyNotFoundException for a missing key.
            operationTooltips = new Dictionary<Operation, string>()
            {
                { Operation.AcquireRelease, "Lock/unlock" },
                { Operation.Wait, "Wait" },
                { Operation.Pulse, "Pulse one" },
                { Operation.PulseAll, "Pulse all" },
                { Operation.Release, "Release" },
                { Operation.Set, "Set" },
                { Operation.Reset, "Reset" },
                { Operation.Read, "Lock/unlock reader" },
                { Operation.Write, "Lock/unlock writer" },
                { Operation.Upgrade, "Upgrade to writer" },
                { Operation.Downgrade, "Downgrade to reader" },
                { Operation.WaitAll, "Wait for all" },
                { Operation.WaitAny, "Wait for one" },
                { Operation.Construct, "Construct thread" },
                { Operation.Start, "Start thread" },
                { Operation.Interrupt, "Interrupt thread" },
                { Operation.Abort, "Abort thread" },
                { Operation.Join, "Join thread" },
                { Operation.ThreadTouch, "Target of thread operation" },
                { Operation.Mutex, "Wait for/signal mutex" },
                { Operation.Semaphore, "Signal semaphore" },
                { Operation.Event, "Signal event" },
                { Operation.WaitHandle, "Wait for wait handle" }
            };

            // Stops for the horizontal gradient used when the shared object is the hosting class.
            // On a 200-wide box it is transparent up to 6 units, fades in until 28, and is solid
            // light green from there.
            GradientStopCollection gsc = new GradientStopCollection();
                GradientStop gs = new GradientStop(Colors.Transparent, 0.0);
                gs.Freeze();
                gsc.Add(gs);

                gs = new GradientStop(Colors.Transparent, 0.03);
                gs.Freeze();
                gsc.Add(gs);

                gs = new GradientStop(Colors.LightGreen, 0.14);
                gs.Freeze();
                gsc.Add(gs);

                gs = new GradientStop(Colors.LightGreen, 1.0);
                gs.Freeze();
                gsc.Add(gs);

            gsc.Freeze();

            SharedObjectVisual.backgroundBrush = Brushes.LightGreen;
            SharedObjectVisual.backgroundBrush.Freeze();

            // The primed colour is the normal background with each RGB channel scaled to 90% and
            // alpha kept. For LightGreen (144, 238, 144), the byte cast truncates 129.6 to 129 and
            // 214.2 to 214, giving (129, 214, 129).
            SharedObjectVisual.primedBackgroundBrush = new SolidColorBrush(
                new Color()
                {
                    A = SharedObjectVisual.backgroundBrush.Color.A,
                    R = (byte)(SharedObjectVisual.backgroundBrush.Color.R * 0.9),
                    G = (byte)(SharedObjectVisual.backgroundBrush.Color.G * 0.9),
                    B = (byte)(SharedObjectVisual.backgroundBrush.Color.B * 0.9)
                }
            );
            SharedObjectVisual.primedBackgroundBrush.Freeze();

            // Operations-only strips use the class visual's brush colour for their menus, so those
            // menus match the surrounding class box instead of the green shared-object box.
            SharedObjectVisual.classBackgroundBrush = ClassVisual.Brush;
            SharedObjectVisual.classBackgroundBrush.Freeze();

            SharedObjectVisual.pen = new Pen(Brushes.Black, 1);
            SharedObjectVisual.pen.Freeze();

            // An angle of 0.0 runs the gradient from left to right.
            SharedObjectVisual.gradientBrush = new LinearGradientBrush(gsc, 0.0);
            SharedObjectVisual.gradientBrush.Freeze();

            autoEventBitmap.Freeze();
            eventBitmap.Freeze();
            manualEventBitmap.Freeze();
            monitorBitmap.Freeze();
            mutexBitmap.Freeze();
            readerWriterBitmap.Freeze();
            readerWriterSlimBitmap.Freeze();
            semaphoreBitmap.Freeze();
            threadBitmap.Freeze();
            unknownBitmap.Freeze();

            lockBitmap.Freeze();
            waitBitmap.Freeze();
            pulseBitmap.Freeze();
            pulseAllBitmap.Freeze();
            releaseBitmap.Freeze();
            setBitmap.Freeze();
            waitAllBitmap.Freeze();
            waitAnyBitmap.Freeze();
            readBitmap.Freeze();
            writeBitmap.Freeze();
            resetBitmap.Freeze();
            joinBitmap.Freeze();
            constructBitmap.Freeze();
            startBitmap.Freeze();
            constructStartBitmap.Freeze();
            interruptBitmap.Freeze();
            abortBitmap.Freeze();
        }

        #endregion
        
        #region Constructor

        /// <summary>
        /// Defaults operationsOnly to false, so the header with icon and description is shown
        /// unless the object is the hosting class.
        /// </summary>
        public SharedObjectVisual(ClassVisual classVisual, SharedObjectState sharedObjectState) : this(classVisual, sharedObjectState, false)
        {
        }

        /// <summary>
        /// operationsOnly suppresses the box, icon and description and keeps only the per-thread
        /// operation icons.
        /// </summary>
        public SharedObjectVisual(ClassVisual classVisual, SharedObjectState sharedObjectState,
            bool operationsOnly)
            : base(classVisual.Board)
        {
            //
            // Set variables
            //
            this.ClassVisual = classVisual;
            this.SharedObjectState = sharedObjectState;
            this.operationsOnly = operationsOnly;

            // True when the shared object's type is the class this visual sits in. In that case
            // the header row is left out and the box gets the gradient fill without a left border.
            IsHostingClass = ClassVisual.ClassState.NamespaceAndNestedName == SharedObjectState.TypeString;

            // 22 (16 icon plus 6 gap) pushes the thread icons below a header row. It is 0 when no
            // header is drawn.
            descriptionYOffset = (this.operationsOnly || this.IsHostingClass) ? 0 : 16 + 6;
            // With a header the height is 6 + 22 + 16 + 6 = 50, and without one it is 6 + 0 + 16 +
            // 6 = 28.
            preferredHeight = 6 + descriptionYOffset + 16 + 6;

            // OverriddenOffset is read once here, so the drawing shift is fixed for the lifetime
            // of the instance. BeforeLayout adds the same offset to its target rectangles so hit
            // areas line up with what is drawn.
            offsetTransform = new TranslateTransform(OverriddenOffset.X, OverriddenOffset.Y);
            offsetTransform.Freeze();
        }

        #endregion

        #region Public Properties

        public SharedObjectState SharedObjectState { get; private set; }

        public ClassVisual ClassVisual { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The first call for a thread stores the given ThreadOperations object itself. Later calls
        /// merge their operations and context strings into that stored object, so the first
        /// instance passed in is modified.
        /// </summary>
        public void AddThreadOperations(ThreadVisual threadVisual, ThreadOperations threadOperations)
        {
            ThreadInfo threadInfo;
            if (!threadInfos.TryGetValue(threadVisual, out threadInfo))
            {
                threadInfos.Add(threadVisual, new ThreadInfo(threadOperations));
            }
            else
            {
                threadInfo.ThreadOperations.Add(threadOperations.Operations, threadOperations.ContextStrings);
            }
        }

        /// <summary>
        /// Only this visual's own SharedObjectState and a single Focusable are accepted. Passing
        /// the same focusable again is allowed and registers ClassVisual with it again, while a
        /// different state or focusable throws.
        /// </summary>
        public virtual void AddFocusable(SharedObjectState sharedObjectState, Focusable focusable)
        {
            if (this.SharedObjectState != sharedObjectState || this.focusable != null && this.focusable != focusable)
            {
                throw new Exception("SharedObjectVisual can only manage one Focusable");
            }
            
            this.focusable = focusable;
            // The focusable is given the enclosing ClassVisual, not this strip.
            this.focusable.AddBoardVisual(ClassVisual);
        }

        #endregion

        #region Public Abstract Methods

        public override string Key
        {
            get { return SharedObjectVisual.GetVisualKey(ClassVisual.ClassState, SharedObjectState); }
        }
        /// <summary>
        /// Runs the base step first, then adds the header tooltip, the description click target and
        /// the per-thread targets, and finally sets preferredWidth. All of these depend on
        /// threadInfos, so the thread operations must be added before this call.
        /// </summary>
        public override List<BoardVisual> BeforeLayout(GraphVizNet.VizGraph graph)
        {
            List<BoardVisual> result = base.BeforeLayout(graph);

            // The colour handed to each description menu matches the background the user clicked
            // on.
            Color color = (this.operationsOnly) ?
                SharedObjectVisual.classBackgroundBrush.Color : SharedObjectVisual.backgroundBrush.Color;

            // Null when threads disagree on their contexts, which moves the context details from
            // the header into the per-thread menus below.
            ICollection<string> sharedObjectContext = GetSharedObjectContextsIfSame();
            string tooltip;

            if (!this.operationsOnly && !this.IsHostingClass)
            {
                tooltip = GetTooltip();

                // Tooltip over the 16x16 type icon drawn at (6, 6).
                AddTargetTooltip(new Rect(6 + OverriddenOffset.X, 6 + OverriddenOffset.Y, 16, 16), tooltip);

                IList<FormattedText> descriptionItems = GetSharedObjectDescriptionItems(sharedObjectContext);
                if (descriptionItems.Count > 0)
                {
                    // The label starts right of the icon: 6 padding + 16 icon + 6 gap = 28.
                    double x = 6 + 16 + 6;
                    double y = 6;
                    descriptionLabel = new PartialLabel(descriptionItems, x, y);
                    // A click menu is added only when the label could not show everything. The
                    // menu is built by the delegate, not here.
                    if (descriptionLabel.IsPartial)
                    {
                        descriptionLabel.TargetAction = AddTargetAction(
                            new Rect(x + OverriddenOffset.X, y + OverriddenOffset.Y,
                                descriptionLabel.Width, descriptionLabel.Height),
                            DescriptionMenu.GetSize(descriptionItems),
                            () => GetSharedObjectDescriptionMenu(descriptionItems),
                            color, Trigger.Click);
                    }
                }
            }

            foreach (var threadInfoKvp in threadInfos)
            {
                Point p = GetThreadOperationsIconPosition(threadInfoKvp.Key);
                p.X += OverriddenOffset.X;
                p.Y += OverriddenOffset.Y;

                // A thread gets its own context menu when the contexts are not shown in the header
                // and it has at least one context string. The header is skipped for
                // operations-only strips and the hosting class, and when threads disagree it shows
                // "See thread operations below".
                if ((this.operationsOnly || this.IsHostingClass || sharedObjectContext == null) &&
                    threadInfos[threadInfoKvp.Key].ThreadOperations.ContextStrings != null &&
                    threadInfos[threadInfoKvp.Key].ThreadOperations.ContextStrings.Count > 0 )
                {
                    // Passing a null state leaves out the Name, ToString(), HashCode and Type
                    // lines, so the menu lists only this thread's contexts.
                    FormattedText formattedThreadOperationsContexts = GetSharedObjectDescriptionItem(
                        null, threadInfos[threadInfoKvp.Key].ThreadOperations.ContextStrings);
                    threadInfoKvp.Value.DescriptionTargetAction = AddTargetAction(new Rect(p.X, p.Y, 16, 16),
                        DescriptionMenu.GetSize(formattedThreadOperationsContexts),
                        () => new DescriptionMenu(formattedThreadOperationsContexts),
                        color, Trigger.Click);
                }

                // One tooltip line for each operation flag this thread used on the object.
                tooltip = GetOperationTooltip(threadInfoKvp.Value.ThreadOperations.Operations);
                AddTargetTooltip(new Rect(p.X, p.Y, 16, 16), tooltip);
            }

            // Left padding, icon, label with gaps on both sides, right padding. A 100-wide label
            // gives 6 + 16 + 112 + 6 = 140, and an operations-only strip gives 6 + 0 + 0 + 6 = 12.
            preferredWidth = 6 +
                ((this.operationsOnly || this.IsHostingClass) ? 0 : 16) +
                ((descriptionLabel != null) ? 6 + descriptionLabel.Width + 6 : 0) +
                6;

            return result;
        }

        /// <summary>
        /// Finds the leftmost and rightmost lanes relative to this strip. The clickable
        /// focus-toggle fields cover the area more than 10 units beyond them on each side.
        /// </summary>
        public override void AfterLayout()
        {
            double minOffset = double.MaxValue;
            double maxOffset = double.MinValue;

            foreach (var threadLaneInfoKvp in ClassVisual.ThreadLaneInfos)
            {
                // Lane offsets are measured in the class visual. Subtracting SharedObjectOffset
                // converts them to this strip's coordinates, so lanes at 120 and 200 with
                // SharedObjectOffset 40 become 80 and 160.
                double threadOffset = threadLaneInfoKvp.Value.Offset - ClassVisual.SharedObjectOffset;
                if (threadOffset < minOffset)
                {
                    minOffset = threadOffset;
                }
                if (threadOffset > maxOffset)
                {
                    maxOffset = threadOffset;
                }
            }
            // Continuing the example, the left field spans 0 to 70 and the right field runs from
            // 170 to Width. Rect throws on a negative width, so this needs the first lane at least
            // 10 units from the left edge and the last lane at least 10 units short of the right
            // edge.
            Rect leftRect = new Rect(0, 0, minOffset - 10, Height);
            Rect rightRect = new Rect(maxOffset + 10, 0, Width - maxOffset - 10, Height);

            // Without a focusable no fields are created, and IsPrimedInternal then stays false.
            if (focusable != null)
            {
                leftFieldTargetAction = AddTargetAction(leftRect, focusable.ToggleFocus, Trigger.Click);
                rightFieldTargetAction = AddTargetAction(rightRect, focusable.ToggleFocus, Trigger.Click);
            }
        }

        protected override void DrawInternal(DrawingContext dc)
        {
            // Shifts all drawing by OverriddenOffset. The matching Pop comes last in this method.
            dc.PushTransform(offsetTransform);
            if (!operationsOnly)
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    // For the hosting class the figure is not closed, so the closing segment from
                    // (0, Height) back to (0, 0) is not stroked. That leaves the left edge of the
                    // gradient box without a border.
                    ctx.BeginFigure(new Point(0, 0), true, !IsHostingClass);
                    ctx.PolyLineTo(
                        new List<Point>() {
                            new Point(Width, 0), new Point(Width, Height), new Point(0, Height)
                        },
                        true, true);
                }
                geometry.Freeze();

                // Guidelines on the half-pixel edges snap the 1-unit pen to device pixels, so the
                // outline stays sharp.
                GuidelineSet rectGuidelines = new GuidelineSet();
                rectGuidelines.GuidelinesX.Add(0.5);
                rectGuidelines.GuidelinesX.Add(Width + 0.5);
                rectGuidelines.GuidelinesY.Add(0.5);
                rectGuidelines.GuidelinesY.Add(Height + 0.5);

                // The box darkens while either focus-toggle field is primed.
                SolidColorBrush backgroundBrush = (IsPrimedInternal) ?
                    SharedObjectVisual.primedBackgroundBrush : SharedObjectVisual.backgroundBrush;

                dc.PushGuidelineSet(rectGuidelines);
                // The hosting-class box always uses the gradient and ignores the primed state.
                dc.DrawGeometry((IsHostingClass) ? SharedObjectVisual.gradientBrush : backgroundBrush,
                    SharedObjectVisual.pen, geometry);
                // Pops only the guideline set. The offset transform is still active.
                dc.Pop();

                if (!IsHostingClass)
                {
                    // The half-pixel origin keeps the 16x16 icon aligned with the snapped outline.
                    dc.DrawImage(GetImage(), new Rect(6.5, 6.5, 16, 16));

                    descriptionLabel.Draw(dc);
                }
            }

            foreach (var threadInfoKvp in threadInfos)
            {
                Point p = GetThreadOperationsIconPosition(threadInfoKvp.Key);

                Rect rect = new Rect(p.X, p.Y, 16, 16);

                // The merged icon drawing contains this rectangle. It is built on first draw and
                // reused on every later draw.
                Drawing drawing = threadInfoKvp.Value.Drawing;
                if (drawing == null)
                {
                    drawing = GetOperationDrawing(
                        threadInfoKvp.Value.ThreadOperations.Operations,
                        rect);
                    threadInfoKvp.Value.Drawing = drawing;
                }
                
                // A primed per-thread menu target gets a rounded highlight 2 units larger on each
                // side, drawn before the icon so the highlight sits behind it.
                if (threadInfoKvp.Value.DescriptionTargetAction != null &&
                    threadInfoKvp.Value.DescriptionTargetAction.IsPrimed)
                {
                    dc.DrawRoundedRectangle(
                        Utils.PRIMED_BRUSH, null,
                        new Rect(rect.Left - 2, rect.Top - 2, rect.Width + 4, rect.Height + 4),
                        3, 3);
                }
                dc.DrawDrawing(drawing);
            }
            dc.Pop();
        }
        
        /// <summary>
        /// Z-order is managed by the enclosing class visual.
        /// </summary>
        public override void BringToFront(BoardVisual boardVisual)
        {
            ClassVisual.BringToFront(boardVisual);
        }

        /// <summary>
        /// True while any thread that touched this object is highlighted, otherwise whatever the
        /// focusable reports. It is false when there is no focusable.
        /// </summary>
        public override bool Highlighted
        {
            get
            {
                foreach (var threadInfoKvp in threadInfos)
                {
                    if (threadInfoKvp.Key.Highlighted)
                    {
                        return true;
                    }
                }
                return (focusable == null) ? false : focusable.Highlighted;
            }
        }
        #endregion

        #region Protected Properties

        protected bool IsHostingClass { get; private set; }

        /// <summary>
        /// Zero here. A subclass can override it to shift both the drawing (through
        /// offsetTransform) and the target rectangles built in BeforeLayout.
        /// </summary>
        protected virtual Point OverriddenOffset
        {
            get
            {
                return new Point(0, 0);
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns one item here. Subclasses may return more, and BeforeLayout passes the whole
        /// list to PartialLabel and DescriptionMenu.GetSize.
        /// </summary>
        protected virtual IList<FormattedText> GetSharedObjectDescriptionItems(
            ICollection<string> contexts)
        {
            List<FormattedText> result = new List<FormattedText>();

            result.Add(GetSharedObjectDescriptionItem(this.SharedObjectState, contexts));

            return result;
        }

        /// <summary>
        /// Only the first item is shown in this menu.
        /// </summary>
        protected virtual UIElement GetSharedObjectDescriptionMenu(IList<FormattedText> descriptionItems)
        {
            return new DescriptionMenu(descriptionItems[0]);
        }

        /// <summary>
        /// commonOnly selects the sections: null builds both, false builds only the identity lines
        /// (Name, ToString(), HashCode), and true builds only the Context and Type lines. Bold runs
        /// are recorded as start and length pairs while appending and applied after the text is
        /// formatted.
        /// </summary>
        protected static FormattedText GetSharedObjectDescriptionItem(SharedObjectState sharedObjectState,
            ICollection<string> contexts, bool? commonOnly = null)
        {
            StringBuilder result = new StringBuilder();

            IList<int> boldStartIndices = new List<int>();
            IList<int> boldLengths = new List<int>();
            IList<FontDecoration> fontDecorations = new List<FontDecoration>();

            if (commonOnly == null || !commonOnly.Value)
            {
                if (sharedObjectState != null)
                {
                    Utils.AppendDescriptionItemValue(result, "Name",
                        sharedObjectState.NamedObjectName, boldStartIndices, boldLengths, fontDecorations);

                    Utils.AppendDescriptionItemValue(result, "ToString()",
                        sharedObjectState.InstanceString, boldStartIndices, boldLengths, fontDecorations);

                    // The hash code is used only when the two calls above left the buffer empty. A
                    // hash of 255 is shown as "0xFF".
                    if (result.Length == 0)
                    {
                        Utils.AppendDescriptionItemValue(result, "HashCode", string.Format(CultureInfo.InvariantCulture, "0x{0:X}", sharedObjectState.SharedObject.GetHashCode()), boldStartIndices, boldLengths, fontDecorations);
                    }
                }
            }

            if (commonOnly == null || commonOnly.Value)
            {
                // A null context collection means threads disagreed. The header then points to the
                // per-thread menus instead of listing contexts.
                if (contexts == null)
                {
                    Utils.AppendDescriptionItemValue(result, "Context", "See thread operations below", boldStartIndices, boldLengths, fontDecorations);
                }
                else
                {
                    Utils.AppendDescriptionItemValue(result, "Context", contexts, boldStartIndices, boldLengths, fontDecorations, true);
                }

                // The Type line is skipped for the seven framework synchronization types listed
                // here. Any other type, Thread included, shows its full type name.
                if (sharedObjectState != null && sharedObjectState.TypeString != typeof(AutoResetEvent).FullName
                    && sharedObjectState.TypeString != typeof(ManualResetEvent).FullName
                    && sharedObjectState.TypeString != typeof(EventWaitHandle).FullName
                    && sharedObjectState.TypeString != typeof(Mutex).FullName
                    && sharedObjectState.TypeString != typeof(Semaphore).FullName
                    && sharedObjectState.TypeString != typeof(ReaderWriterLock).FullName
                    && sharedObjectState.TypeString != typeof(ReaderWriterLockSlim).FullName)
                {
                    Utils.AppendDescriptionItemValue(result, "Type",
                        sharedObjectState.TypeString, boldStartIndices, boldLengths, fontDecorations);
                }
            }

            // Formatting needs the finished string, so the decorations can only be applied after
            // all appends.
            FormattedText formattedText = Utils.GetFormattedText(result.ToString());
            Utils.ApplyFontDecorations(formattedText, boldStartIndices, boldLengths, fontDecorations);

            return formattedText;
        }
        #endregion

        #region Private Static Fields

        /// <summary>
        /// backgroundBrush fills normal shared-object boxes, primedBackgroundBrush fills them while
        /// a focus field is primed, and gradientBrush fills the hosting-class box.
        /// </summary>
        protected static readonly SolidColorBrush backgroundBrush;
        protected static readonly SolidColorBrush primedBackgroundBrush;
        protected static readonly SolidColorBrush classBackgroundBrush;
        protected static readonly Pen pen;
        protected static readonly Brush gradientBrush;

        private const double PADDING_X = 6.0;
        private const double PADDING_Y = 6.0;
        private const double RADIUS_X = 6.0;
        private const double RADIUS_Y = 3.0;

        private static readonly FormattedText oneLine;
        
        private static readonly BitmapImage autoEventBitmap;
        private static readonly BitmapImage eventBitmap;
        private static readonly BitmapImage manualEventBitmap;
        private static readonly BitmapImage monitorBitmap;
        private static readonly BitmapImage mutexBitmap;
        private static readonly BitmapImage readerWriterBitmap;
        private static readonly BitmapImage readerWriterSlimBitmap;
        private static readonly BitmapImage semaphoreBitmap;
        private static readonly BitmapImage threadBitmap;
        private static readonly BitmapImage unknownBitmap;

        private static readonly BitmapImage lockBitmap;
        private static readonly BitmapImage waitBitmap;
        private static readonly BitmapImage pulseBitmap;
        private static readonly BitmapImage pulseAllBitmap;
        private static readonly BitmapImage releaseBitmap;
        private static readonly BitmapImage setBitmap;
        private static readonly BitmapImage waitAllBitmap;
        private static readonly BitmapImage waitAnyBitmap;
        private static readonly BitmapImage readBitmap;
        private static readonly BitmapImage writeBitmap;
        private static readonly BitmapImage resetBitmap;
        private static readonly BitmapImage joinBitmap;
        private static readonly BitmapImage constructBitmap;
        private static readonly BitmapImage startBitmap;
        private static readonly BitmapImage constructStartBitmap;
        private static readonly BitmapImage interruptBitmap;
        private static readonly BitmapImage abortBitmap;
        
        private static readonly IDictionary<Wellavan.Afterburner.Runtime.Features.ThreadsMap.Operation, string> operationTooltips;

        /// <summary>
        /// Frozen at construction from OverriddenOffset and pushed at the start of every
        /// DrawInternal call.
        /// </summary>
        private readonly TranslateTransform offsetTransform;
        private readonly bool operationsOnly;
        /// <summary>
        /// 22 when the header row is present, otherwise 0. It sets the y position of every thread
        /// icon.
        /// </summary>
        private readonly double descriptionYOffset;
        /// <summary>
        /// One entry per thread that has operations on this object. It is filled by
        /// AddThreadOperations and read by layout, drawing and Highlighted.
        /// </summary>
        private readonly IDictionary<ThreadVisual, ThreadInfo> threadInfos = new Dictionary<ThreadVisual, ThreadInfo>();
        #endregion
        #region Private Fields

        /// <summary>
        /// At most one. AddFocusable rejects a second, different instance.
        /// </summary>
        private Focusable focusable;
        /// <summary>
        /// Stays null for operations-only strips, for the hosting class, and when no description
        /// item exists.
        /// </summary>
        private PartialLabel descriptionLabel;
        /// <summary>
        /// Created in AfterLayout only when a focusable exists. IsPrimedInternal reads both of
        /// them.
        /// </summary>
        private TargetAction leftFieldTargetAction;
        private TargetAction rightFieldTargetAction;

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the context strings shared by all threads that have operations on this object,
        /// otherwise null. It also returns null when no thread has any operation, or when all of
        /// them have null contexts.
        /// </summary>
        private ICollection<string> GetSharedObjectContextsIfSame()
        {
            //
            // Only need to check the contexts of ThreadOperations
            // where the associated Operations are not None
            //
            ThreadOperations threadOperations = null;
            foreach (var threadInfo in threadInfos.Values)
            {
                if (threadInfo.ThreadOperations.Operations == Runtime.Features.ThreadsMap.Operation.None)
                {
                    continue;
                }
                // The first thread with operations becomes the reference that every later thread
                // is compared with.
                if (threadOperations == null)
                {
                    threadOperations = threadInfo.ThreadOperations;
                    continue;
                }
                if (threadOperations.ContextStrings != null && threadInfo.ThreadOperations.ContextStrings != null)
                {
                    // Compared as sets, so order and duplicates don't matter: {"A", "B"} matches
                    // {"B", "A", "A"}.
                    if (new System.Collections.Generic.HashSet<string>(threadOperations.ContextStrings).SetEquals(threadInfo.ThreadOperations.ContextStrings))
                    {
                        continue;
                    }
                    return null;
                }
                // Reached when at least one side is null. Two nulls are the same reference and
                // pass, while null against a collection returns null.
                if (threadOperations.ContextStrings != threadInfo.ThreadOperations.ContextStrings)
                {
                    return null;
                }
            }

            if (threadOperations == null)
            {
                return null;
            }

            return threadOperations.ContextStrings;
        }

        /// <summary>
        /// Centres the 16-unit icon on the thread's lane. A lane at 120 with SharedObjectOffset 40
        /// gives x = 72, so the icon spans 72 to 88 around 80, and y is 28 with a header or 6
        /// without. A thread with no lane entry throws KeyNotFoundException.
        /// </summary>
        private Point GetThreadOperationsIconPosition(ThreadVisual threadVisual)
        {
            return new Point(
                ClassVisual.ThreadLaneInfos[threadVisual].Offset - ClassVisual.SharedObjectOffset - 8,
                6 + descriptionYOffset);
        }

        /// <summary>
        /// Matches the recorded full type name exactly. Any type not listed, including subclasses
        /// of these types, gets the monitor icon.
        /// </summary>
        private ImageSource GetImage()
        {
            if (typeof(AutoResetEvent).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.autoEventBitmap;
            }

            if (typeof(ManualResetEvent).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.manualEventBitmap;
            }

            if (typeof(EventWaitHandle).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.eventBitmap;
            }

            if (typeof(Mutex).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.mutexBitmap;
            }

            if (typeof(Semaphore).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.semaphoreBitmap;
            }

            if (typeof(ReaderWriterLock).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.readerWriterBitmap;
            }

            if (typeof(ReaderWriterLockSlim).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.readerWriterSlimBitmap;
            }

            if (typeof(Thread).FullName == SharedObjectState.TypeString)
            {
                return SharedObjectVisual.threadBitmap;
            }

            return SharedObjectVisual.monitorBitmap;
        }

        /// <summary>
        /// Strips the namespace from recognised types, so "System.Threading.Mutex" becomes "Mutex".
        /// Every other type is labelled "Monitor".
        /// </summary>
        private string GetTooltip()
        {
            if (typeof(AutoResetEvent).FullName == SharedObjectState.TypeString
                || typeof(ManualResetEvent).FullName == SharedObjectState.TypeString
                || typeof(EventWaitHandle).FullName == SharedObjectState.TypeString
                || typeof(Mutex).FullName == SharedObjectState.TypeString
                || typeof(Semaphore).FullName == SharedObjectState.TypeString
                || typeof(ReaderWriterLock).FullName == SharedObjectState.TypeString
                || typeof(ReaderWriterLockSlim).FullName == SharedObjectState.TypeString
                || typeof(Thread).FullName == SharedObjectState.TypeString)
            {
                string result = SharedObjectState.TypeString;
                int index = result.LastIndexOf('.');
                return (index < 0) ? result : result.Substring(index + 1);
            }

            return "Monitor";
        }

        /// <summary>
        /// Collects one icon per flag group in a fixed order and merges them into the given
        /// rectangle with Utils.mergeImages. Flags with no branch here, such as Mutex, Semaphore,
        /// Event or WaitHandle, add no icon.
        /// </summary>
        private Drawing GetOperationDrawing(Wellavan.Afterburner.Runtime.Features.ThreadsMap.Operation operation, Rect rect)
        {
            List<BitmapImage> imageSources = new List<BitmapImage>();

            // Construct and Start together get one combined icon instead of two separate ones.
            if ((operation & Runtime.Features.ThreadsMap.Operation.Construct) != Runtime.Features.ThreadsMap.Operation.None
                && (operation & Runtime.Features.ThreadsMap.Operation.Start) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(constructStartBitmap);
            }
            else if ((operation & Runtime.Features.ThreadsMap.Operation.Construct) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(constructBitmap);
            }
            else if ((operation & Runtime.Features.ThreadsMap.Operation.Start) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(startBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Interrupt) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(interruptBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Abort) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(abortBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Join) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(joinBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.ThreadTouch) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(threadBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.WaitAll) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(waitAllBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.WaitAny) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(waitAnyBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Wait) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(waitBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Pulse) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(pulseBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.PulseAll) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(pulseAllBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Release) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(releaseBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Set) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(setBitmap);
            }
            if ((operation & Runtime.Features.ThreadsMap.Operation.Reset) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(resetBitmap);
            }
            // Downgrade shares the read icon, and Upgrade shares the write icon below.
            if ((operation & (Runtime.Features.ThreadsMap.Operation.Read |
                Runtime.Features.ThreadsMap.Operation.Downgrade)) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(readBitmap);
            }
            if ((operation & (Runtime.Features.ThreadsMap.Operation.Write |
                Runtime.Features.ThreadsMap.Operation.Upgrade)) != Runtime.Features.ThreadsMap.Operation.None)
            {
                imageSources.Add(writeBitmap);
            }
            // The lock icon appears only when no other icon was chosen. Wait | Pulse |
            // AcquireRelease therefore yields just the wait and pulse icons.
            if ((operation & Runtime.Features.ThreadsMap.Operation.AcquireRelease) != Runtime.Features.ThreadsMap.Operation.None
                && imageSources.Count == 0)
            {
                imageSources.Add(lockBitmap);
            }

            // Anything that produced no icon, including None, gets the unknown icon.
            if (imageSources.Count == 0)
            {
                imageSources.Add(unknownBitmap);
            }

            return Utils.mergeImages(rect, imageSources.ToArray());
        }

        /// <summary>
        /// Tests each of the 32 single bits in ascending order and writes one tooltip line per set
        /// bit, joined by CRLF. Bits above 32 are never tested, and with no matching bit the result
        /// is "Unknown".
        /// </summary>
        private string GetOperationTooltip(Wellavan.Afterburner.Runtime.Features.ThreadsMap.Operation operation)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < 32; i++)
            {
                // Enum.ToObject also accepts undefined bit values. Such a bit only matters if the
                // operation has it set, and then the dictionary lookup below throws.
                Wellavan.Afterburner.Runtime.Features.ThreadsMap.Operation singleOperation =
                    (Wellavan.Afterburner.Runtime.Features.ThreadsMap.Operation)Enum.ToObject(
                        typeof(Wellavan.Afterburner.Runtime.Features.ThreadsMap.Operation), 1 << i);
                if ((operation & singleOperation) != Runtime.Features.ThreadsMap.Operation.None)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append("\r\n");
                    }
                    stringBuilder.Append(operationTooltips[singleOperation]);
                }
            }
            if (stringBuilder.Length == 0)
            {
                return "Unknown";
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// True while either focus-toggle field is primed. DrawInternal uses it to pick the darker
        /// background.
        /// </summary>
        private bool IsPrimedInternal
        {
            get
            {
                return (leftFieldTargetAction != null && leftFieldTargetAction.IsPrimed) ||
                      (rightFieldTargetAction != null && rightFieldTargetAction.IsPrimed);
            }
        }

        #endregion

        #region Private Subclasses

        /// <summary>
        /// Per-thread state owned by this visual: the merged operations, an optional context-menu
        /// target, and the cached icon drawing.
        /// </summary>
        private class ThreadInfo
        {
            #region Public Constructor

            public ThreadInfo(ThreadOperations threadOperations)
            {
                //
                // Set variables
                //
                this.ThreadOperations = threadOperations;
            }

            #endregion

            #region Public Properties

            public ThreadOperations ThreadOperations { get; private set; }

            /// <summary>
            /// Set in BeforeLayout only when this thread's contexts are shown in their own menu,
            /// otherwise null. DrawInternal checks it before drawing the primed highlight.
            /// </summary>
            public TargetAction DescriptionTargetAction { get; set; }

            /// <summary>
            /// Null until the first DrawInternal call, which builds the drawing and stores it here
            /// for reuse.
            /// </summary>
            public Drawing Drawing { get; set; }

            #endregion
        }

        #endregion
    }
}
