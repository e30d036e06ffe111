/*
 * Draws text labels that may be cut down to their first line and part of the second, fading out
 * through gradient opacity masks. It also defines a popup-based target action. PartialLabel
 * computes its padded bounds and masks once in the constructor. Draw then paints a rounded
 * background that reflects the primed state of its TargetAction, followed by the masked text.
 * PopupTargetAction opens a Popup at the screen position of its bounds when engaged, and closes
 * and drops it when disengaged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class PartialLabel
    {
        /// <summary>
        /// Visible height of a multi-line label, as a multiple of the first line's height.
        /// </summary>
        private const double HEIGHT_IN_LINES = 1.6;

        private readonly FormattedText formattedText;
        private readonly Rect rect;
        private readonly LinearGradientBrush horizontalMaskBrush;
        private readonly LinearGradientBrush verticalMaskBrush;
        private readonly RectangleGeometry rectangleGeometry;

        public PartialLabel(string text, double left, double top) : this(new List<FormattedText> { Utils.GetFormattedText(text) }, left, top)
        {}

        public PartialLabel(IList<FormattedText> formattedTextItems, double left, double top)
        {
            double width;
            double height;

            // A newline in the first item, or the presence of a second item, means the label has
            // more than one line.
            var firstNewlineIndex = formattedTextItems[0].Text.IndexOf('\n');

            if (firstNewlineIndex < 0 && formattedTextItems.Count > 1)
            {
                // Joins the first two items into one text, with the second item as the second
                // line. The index is set to the length of the first text, so the substring below
                // yields just that text. Any further items are not used.
                formattedText = Utils.GetFormattedText(formattedTextItems[0].Text + "\r\n" + formattedTextItems[1].Text);
                firstNewlineIndex = formattedTextItems[0].Text.Length;
            }
            else
                formattedText = formattedTextItems[0];

            if (firstNewlineIndex >= 0)
            {
                var firstLineText = formattedText.Text.Substring(0, firstNewlineIndex);
                var firstLineFormattedText = Utils.GetFormattedText(firstLineText);

                // The horizontal fade applies only when the whole text is wider than its first
                // line.
                if (firstLineFormattedText.Width < formattedText.Width)
                {
                    width = firstLineFormattedText.Width + Math.Min(firstLineFormattedText.Height, formattedText.Width - firstLineFormattedText.Width);
                    var horizontalMaskStops = new GradientStopCollection();
                    var gs = new GradientStop(Colors.Black, 0);
                    gs.Freeze();
                    horizontalMaskStops.Add(gs);
                    gs = new GradientStop(Colors.Black, firstLineFormattedText.Width / width);
                    gs.Freeze();
                    horizontalMaskStops.Add(gs);
                    gs = new GradientStop(Colors.Transparent, 1);
                    gs.Freeze();
                    horizontalMaskStops.Add(gs);

                    horizontalMaskStops.Freeze();
                    horizontalMaskBrush = new LinearGradientBrush(horizontalMaskStops, 0);
                    horizontalMaskBrush.Freeze();
                }
                else
                    width = firstLineFormattedText.Width;

                height = firstLineFormattedText.Height * HEIGHT_IN_LINES;

                var verticalMaskStops = new GradientStopCollection();
                var verticalMaskStop = new GradientStop(Colors.Black, 0);
                verticalMaskStop.Freeze();
                verticalMaskStops.Add(verticalMaskStop);
                // Fully opaque for the top 9/16 of the gradient, then fading to transparent at the
                // bottom.
                verticalMaskStop = new GradientStop(Colors.Black, 9.0 / 16);
                verticalMaskStop.Freeze();
                verticalMaskStops.Add(verticalMaskStop);
                verticalMaskStop = new GradientStop(Colors.Transparent, 1);
                verticalMaskStop.Freeze();
                verticalMaskStops.Add(verticalMaskStop);

                verticalMaskStops.Freeze();
                // An angle of 90 runs the gradient from top to bottom. The horizontal brush above
                // uses 0, from left to right.
                verticalMaskBrush = new LinearGradientBrush(verticalMaskStops, 90);
                verticalMaskBrush.Freeze();
            }
            else
            {
                // Single-line text is shown whole, with no masks.
                width = formattedText.Width;
                height = formattedText.Height;
            }

            // Pads 2 units on every side. Draw places the text back at the inner corner.
            rect = new Rect(left - 2, top - 2, width + 4, height + 4);
            rectangleGeometry = new RectangleGeometry(rect);
            rectangleGeometry.Freeze();
        }

        public double Width
        {
            get { return rect.Width; }
        }

        public double Height
        {
            get { return rect.Height; }
        }

        public bool Contains(Point p)
        {
            return rect.Contains(p);
        }

        public bool IsPartial
        {
            // True for every multi-line label, because the vertical mask is created whenever a
            // line break is present.
            get { return verticalMaskBrush != null; }
        }

        public TargetAction TargetAction
        {
            get;
            set;
        }

        public void Draw(DrawingContext dc)
        {
            // The background uses the primed brush only while the attached target action is
            // primed.
            dc.DrawRoundedRectangle(TargetAction != null && TargetAction.IsPrimed ? Utils.PRIMED_BRUSH : Brushes.Transparent, null, rect, 3, 3);

            if (verticalMaskBrush != null || horizontalMaskBrush != null)
            {
                if (horizontalMaskBrush != null)
                    dc.PushOpacityMask(horizontalMaskBrush);

                if (verticalMaskBrush != null)
                    dc.PushOpacityMask(verticalMaskBrush);

                // Clipping to the padded rectangle cuts off text beyond the visible lines.
                dc.PushClip(rectangleGeometry);
            }

            dc.DrawText(formattedText, new Point(rect.Left + 2, rect.Top + 2));

            if (verticalMaskBrush != null || horizontalMaskBrush != null)
            {
                // Pops in the reverse order of the pushes: first the clip, then the vertical mask,
                // then the horizontal mask.
                dc.Pop();

                if (verticalMaskBrush != null)
                    dc.Pop();

                if (horizontalMaskBrush != null)
                    dc.Pop();
            }
        }
    }

    internal class PopupTargetAction : TargetAction
    {
        private readonly BoardVisual boardVisual;
        private readonly Func<UIElement> constructor;
        private readonly Color backgroundColor;

        private Popup myPopup;

        public PopupTargetAction(BoardVisual boardVisual, Rect bounds, Func<UIElement> constructor, Color backgroundColor, Trigger trigger, BoardVisual redrawVisual)
            : base(bounds, trigger, redrawVisual)
        {
            this.boardVisual = boardVisual;
            this.constructor = constructor;
            this.backgroundColor = backgroundColor;
        }

        public override bool IsEngaged
        {
            // Reads true only while the popup exists and is open, so a popup that closed itself
            // reads as not engaged.
            get { return myPopup != null && myPopup.IsOpen; }
            set
            {
                if (value)
                {
                    // Setting true while a popup already exists does nothing.
                    if (myPopup == null)
                    {
                        // Converts the top-left of Bounds from this visual's coordinates to the
                        // screen, because the popup uses absolute placement.
                        var absoluteBounds = boardVisual.PointToScreen(new Point(Bounds.Left, Bounds.Top));

                        myPopup = new Popup { Child = Popover.CreateBackground(constructor(), backgroundColor, null, this), AllowsTransparency = true };
                        myPopup.Placement = PlacementMode.Absolute;
                        myPopup.HorizontalOffset = absoluteBounds.X;
                        myPopup.VerticalOffset = absoluteBounds.Y;

                        // Click-triggered popups stay open; hover-triggered ones use StaysOpen
                        // false, so WPF closes them on a click outside.
                        myPopup.StaysOpen = (Trigger & Trigger.Click) != 0;
                        myPopup.IsOpen = true;
                        ((PopBackground)myPopup.Child).Expanded = true;
                    }
                }
                else
                {
                    if (myPopup != null)
                    {
                        myPopup.IsOpen = false;
                        // Dropping the reference lets the next engagement build a fresh popup with
                        // newly constructed content.
                        myPopup = null;
                    }
                }
            }
        }
    }
}
