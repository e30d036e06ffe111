/*
 * Lays out formatted text items in a vertical column with a fixed gap, sizing itself to the widest
 * item and the total height. Items with a command are highlighted while the mouse is over them and
 * run their command on left button release. Items without a command are plain text. Rendering, hit
 * testing and hover all use the same top-accumulation loop, so the three must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class DescriptionMenu : FrameworkElement
    {
        public class ItemInfo
        {
            public ItemInfo(FormattedText formattedText, Action command)
            {
                this.FormattedText = formattedText;
                this.Command = command;
            }

            public FormattedText FormattedText { get; private set; }
            public Action Command { get; private set; }
            /// <summary>
            /// Mutable hover state read by OnRender. Only items with a Command ever become primed.
            /// </summary>
            public bool IsPrimed { get; set; }
        }

        private const double GAP = 10;

        private readonly IList<ItemInfo> itemInfos;

        public DescriptionMenu(FormattedText text, Action command = null)
        {
            this.itemInfos = new List<ItemInfo>();
            this.itemInfos.Add(new ItemInfo(text, command));

            Init();
        }

        public DescriptionMenu(IList<ItemInfo> items)
        {
            // The list is used as given, not copied.
            this.itemInfos = items;
            Init();
        }

        private void Init()
        {
            var size = GetSize(itemInfos.Select(itemInfo => itemInfo.FormattedText));

            Width = size.Width;
            Height = size.Height;
        }

        public static Size GetSize(FormattedText item)
        {
            return new Size(item.Width, item.Height);
        }

        /// <summary>
        /// Stacks the heights with GAP between consecutive items and keeps the largest width.
        /// Example: items of 50x12 and 80x14 give 80 by (12 + 10 + 14), which is 80x36. An empty
        /// sequence gives 0x0.
        /// </summary>
        public static Size GetSize(IEnumerable<FormattedText> items)
        {
            var size = new Size(0, 0);
            foreach (var item in items)
            {
                // Checking the height instead of an index skips the gap before the first item. A
                // first item of zero height would also drop the gap after it.
                if (size.Height > 0)
                    size.Height += GAP;

                if (size.Width < item.Width)
                    size.Width = item.Width;

                size.Height += item.Height;
            }

            return size;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole area respond to mouse input, including the
            // gaps. WPF does not hit-test space where nothing is drawn.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Width, Height));

            double top = 0;
            foreach (var itemInfo in itemInfos)
            {
                if (itemInfo.IsPrimed)
                    dc.DrawRoundedRectangle(Utils.PRIMED_BRUSH, null, new Rect(-2, top - 2, Width + 4, itemInfo.FormattedText.Height + 4), 3, 3);

                dc.DrawText(itemInfo.FormattedText, new Point(0, top));
                top += itemInfo.FormattedText.Height + GAP;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            double top = 0;
            var point = e.GetPosition(this);
            foreach (var itemInfo in itemInfos)
            {
                // A point in the gap between items matches nothing, so the release is left
                // unhandled.
                if (top <= point.Y && point.Y <= top + itemInfo.FormattedText.Height)
                {
                    // A hit on an item without a command stops the search without marking the
                    // event handled.
                    if (itemInfo.Command == null)
                        break;

                    e.Handled = true;

                    itemInfo.Command();
                    break;
                }
                top += itemInfo.FormattedText.Height + GAP;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            double top = 0;
            var point = e.GetPosition(this);
            bool anyLeaveOrEnter = false;

            foreach (var itemInfo in itemInfos)
            {
                if (itemInfo.Command != null)
                {
                    var wasPrimed = itemInfo.IsPrimed;
                    itemInfo.IsPrimed = top <= point.Y && point.Y <= top + itemInfo.FormattedText.Height;

                    anyLeaveOrEnter |= (wasPrimed != itemInfo.IsPrimed);
                }

                top += itemInfo.FormattedText.Height + GAP;
            }

            // Redraws only when at least one item changed hover state.
            if (anyLeaveOrEnter)
                InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            bool anyLeaves = false;

            foreach (var itemInfo in itemInfos)
            {
                if (itemInfo.IsPrimed)
                {
                    itemInfo.IsPrimed = false;
                    anyLeaves = true;
                }
            }

            if (anyLeaves)
                InvalidateVisual();
        }
    }
}
