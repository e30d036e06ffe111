/*
 * Shared-object visual for a group of states. It draws two offset outlines stacked behind the base
 * drawing and reports a size 8 larger in each direction. Each member state can map to a Focusable.
 * GetSharedObjectDescriptionItems builds one line per state, plus a trailing line for the first
 * state with contexts. It records each line with its Focusable, so that
 * GetSharedObjectDescriptionMenu can turn the lines into focus toggles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using System.Windows.Controls;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class SharedObjectGroupVisual : SharedObjectVisual
    {
        /// <summary>
        /// Number of stacked outlines drawn behind the base, each shifted by OFFSET.
        /// </summary>
        private const double COUNT = 2;
        private const double OFFSET = 4;
        private const double WIDTH_DIFF_WITH_BASE = 8;
        private const double HEIGHT_DIFF_WITH_BASE = 8;

        private readonly SharedObjectGroupState sharedObjectGroupState;

        /// <summary>
        /// Filled by AddFocusable, with at most one Focusable per state.
        /// </summary>
        private readonly IDictionary<SharedObjectState, Focusable> sharedObjectStateToFocusableMap = new Dictionary<SharedObjectState, Focusable>();
        /// <summary>
        /// Appended to by GetSharedObjectDescriptionItems and read by
        /// GetSharedObjectDescriptionMenu, so the items must be built before the menu.
        /// </summary>
        private readonly IList<Tuple<FormattedText, Focusable>> descriptionItemToFocusableList = new List<Tuple<FormattedText, Focusable>>();

        public SharedObjectGroupVisual(ClassVisual classVisual, SharedObjectGroupState sharedObjectGroupState) : base(classVisual, sharedObjectGroupState)
        {
            this.sharedObjectGroupState = sharedObjectGroupState;
        }

        public override void AddFocusable(SharedObjectState sharedObjectState, Focusable focusable)
        {
            Focusable existingFocusable;
            sharedObjectStateToFocusableMap.TryGetValue(sharedObjectState, out existingFocusable);
            // Adding the same Focusable again is allowed. Mapping a different one to an already
            // mapped state throws.
            if (existingFocusable != null && existingFocusable != focusable)
                throw new Exception("SharedObjectGroupVisual already has a different Focusable mapped to the passed SharedObjectState");

            sharedObjectStateToFocusableMap[sharedObjectState] = focusable;

            // The focusable tracks ClassVisual, so toggling focus redraws it.
            focusable.AddBoardVisual(ClassVisual);
        }

        public override double Width
        {
            // The base keeps the inner size. For example, a base width of 100 reports 108, and
            // setting 108 stores 100.
            get { return base.Width + WIDTH_DIFF_WITH_BASE; }
            set { base.Width = value - WIDTH_DIFF_WITH_BASE; }
        }

        public override double Height
        {
            get { return base.Height + HEIGHT_DIFF_WITH_BASE; }
            set { base.Height = value - HEIGHT_DIFF_WITH_BASE; }
        }

        protected override void DrawInternal(DrawingContext dc)
        {
            for (int i = 0; i < COUNT; i++)
            {
                StreamGeometry streamGeometry = new StreamGeometry();

                using (StreamGeometryContext context = streamGeometry.Open())
                {
                    // Layer i starts at x = (2 - i) * 4 and y = i * 4, which puts layer 0 at (8,
                    // 0) and layer 1 at (4, 4). Each layer peeks out above and to the right of the
                    // next. The figure is closed unless IsHostingClass.
                    context.BeginFigure(new Point((COUNT - i) * OFFSET, i * OFFSET), true, !IsHostingClass);
                    context.PolyLineTo(new List<Point>
                    {
                        new Point((COUNT - i) * OFFSET + base.Width, i * OFFSET),
                        new Point((COUNT - i) * OFFSET + base.Width, i * OFFSET + base.Height),
                        new Point((COUNT - i - 1) * OFFSET + base.Width + 1, i * OFFSET + base.Height),
                    }, true, true);
                    // These last segments run back along the layer's lower edge without a stroke,
                    // so only the top and right edges are drawn as lines.
                    context.PolyLineTo(new List<Point>
                    {
                        new Point((COUNT - i - 1) * OFFSET + base.Width + 1, (i + 1) * OFFSET),
                        new Point((COUNT - i) * OFFSET, (i + 1) * OFFSET)
                    }, false, true);
                }
                streamGeometry.Freeze();

                GuidelineSet myGuidelines = new GuidelineSet();
                // Guidelines at half-pixel positions along the layer's edges snap those edges to
                // device pixels, so the lines draw crisply.
                myGuidelines.GuidelinesX.Add((COUNT - i) * OFFSET + 0.5);
                myGuidelines.GuidelinesX.Add((COUNT - i - 1) * OFFSET + base.Width + 1 + 0.5);
                myGuidelines.GuidelinesX.Add((COUNT - i) * OFFSET + base.Width + 0.5);
                myGuidelines.GuidelinesY.Add(i * OFFSET + 0.5);
                myGuidelines.GuidelinesY.Add((i + 1) * OFFSET + 0.5);
                myGuidelines.GuidelinesY.Add(i * OFFSET + base.Height + 0.5);
                dc.PushGuidelineSet(myGuidelines);

                dc.DrawGeometry(IsHostingClass ? gradientBrush : backgroundBrush, pen, streamGeometry);
                // Pops only the guideline set pushed for this layer.
                dc.Pop();
            }

            // The base drawing comes last, so it sits on top of the stacked outlines.
            base.DrawInternal(dc);
        }

        public override bool Highlighted
        {
            // The group counts as highlighted if any member's Focusable is highlighted, or if the
            // base reports it.
            get { return sharedObjectStateToFocusableMap.Values.Any(f => f.Highlighted) || base.Highlighted; }
        }

        protected override Point OverriddenOffset
        {
            get { return new Point(0, HEIGHT_DIFF_WITH_BASE); }
        }

        protected override IList<FormattedText> GetSharedObjectDescriptionItems(ICollection<string> contexts)
        {
            IList<FormattedText> descriptionItems = new List<FormattedText>();

            foreach (var sharedObjectState in sharedObjectGroupState.SharedObjectStates)
            {
                var formattedText = GetSharedObjectDescriptionItem(sharedObjectState, null, false);

                Focusable focusable;
                sharedObjectStateToFocusableMap.TryGetValue(sharedObjectState, out focusable);

                descriptionItemToFocusableList.Add(new Tuple<FormattedText, Focusable>(formattedText, focusable));

                descriptionItems.Add(formattedText);
            }

            // Uses the first state as the representative, so the group needs at least one state.
            var threadUseFormattedText = GetSharedObjectDescriptionItem(sharedObjectGroupState.SharedObjectStates[0], contexts, true);
            descriptionItemToFocusableList.Add(new Tuple<FormattedText, Focusable>(threadUseFormattedText, null));
            descriptionItems.Add(threadUseFormattedText);

            return descriptionItems;
        }

        protected override UIElement GetSharedObjectDescriptionMenu(IList<FormattedText> descriptionItems)
        {
            IList<DescriptionMenu.ItemInfo> itemInfos = new List<DescriptionMenu.ItemInfo>();
            foreach (var item in descriptionItemToFocusableList)
                itemInfos.Add(new DescriptionMenu.ItemInfo(item.Item1, item.Item2 != null && descriptionItemToFocusableList.Count > 1 ? item.Item2.ToggleFocus : (Action)null));

            return new DescriptionMenu(itemInfos);
        }
    }
}
