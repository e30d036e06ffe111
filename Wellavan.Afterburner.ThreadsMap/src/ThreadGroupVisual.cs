/*
 * Draws a group of threads as a stack of circles. Two offset back ellipses are drawn first, then
 * the normal single-thread glyph shifted down by 8. The description holds one item per thread in
 * the group. The preferred size, tooltip rectangle and focus rectangle are widened or moved to
 * account for that shift.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wellavan.Afterburner.Common;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class ThreadGroupVisual : ThreadVisual
    {
        private const double COUNT = 2;
        private const double OFFSET = 4;

        private static readonly TranslateTransform baseGlyphTransform = new TranslateTransform(0, 8);

        static ThreadGroupVisual()
        {
            baseGlyphTransform.Freeze();
        }

        public ThreadGroupVisual(Board board, Runtime.Features.ThreadsMap.ThreadGroupState threadGroupState)
            : base(board, threadGroupState)
        {
            // These values replace the base constructor's sizes. Width is at least 40 and height
            // is the label plus the 32 circle plus the 8 shift. For example, a 30-high label gives
            // a height of 70.
            preferredWidth = Math.Max(DescriptionLabelSize.Width, 40);//HACK
            preferredHeight = DescriptionLabelSize.Height + 32 + 8;//HACK
        }

        protected override void DrawGlyph(DrawingContext dc)
        {
            // With COUNT 2 and OFFSET 4, the back centers are (24,16) for i=0 and (20,20) for i=1.
            // The base circle then lands at (16,24), so the stack steps down and to the left.
            for (int i = 0; i < COUNT; i++)
            {
                dc.DrawEllipse(IsPrimedInternal ? primedBrush : brush, pen, new Point(RADIUS_X + (COUNT - i) * OFFSET, RADIUS_Y + i * OFFSET), RADIUS_X, RADIUS_Y);
            }

            dc.PushTransform(baseGlyphTransform);
            base.DrawGlyph(dc);
            dc.Pop();
        }

        protected override Rect TooltipRect
        {
            get
            {
                Rect rect = base.TooltipRect;
                // The base tooltip rect is moved by the same (0,8) shift as the glyph, so the
                // tooltip still sits over the moved type icon.
                return new Rect(rect.X + baseGlyphTransform.X, rect.Y + baseGlyphTransform.Y, rect.Width, rect.Height);
            }
        }

        protected override Rect FocusableRect
        {
            get
            {
                // This is a 40x40 square below the label. It covers the stack's full extent: the
                // back circle reaches x=40 and the shifted front circle reaches y=40.
                return new Rect(0, DescriptionLabelSize.Height, 40, 40);//HACK
            }
        }

        protected override IList<FormattedText> CreateDescriptionItems()
        {
            IList<FormattedText> descriptionItems = new List<FormattedText>();

            // This runs from the base constructor, after ThreadState is set but before this
            // class's constructor body. It may only rely on ThreadState.
            foreach (Runtime.Features.ThreadsMap.ThreadState threadState in ((Runtime.Features.ThreadsMap.ThreadGroupState)ThreadState).ThreadStates)
            {
                descriptionItems.Add(CreateDescriptionItem(threadState));
            }

            return descriptionItems;
        }
    }
}
