/*
 * Defines a rectangular hit region on the board, bound to a Trigger and to an optional visual that
 * is repainted when the region's state changes. Point tests use Bounds. Changing IsPrimed repaints
 * RedrawVisual, and subclasses decide what IsEngaged means.
 */
using System.Windows;

namespace Wellavan.Afterburner.ThreadsMap
{
    public abstract class TargetAction
    {
        public TargetAction(Rect bounds, Trigger trigger, BoardVisual redrawVisual)
        {
            this.Bounds = bounds;
            this.Trigger = trigger;
            this.RedrawVisual = redrawVisual;
        }

        public Trigger Trigger { get; private set; }
        public Rect Bounds { get; private set; }
        public BoardVisual RedrawVisual { get; private set; }

        public void Redraw()
        {
            // RedrawVisual may be null, and then nothing is repainted.
            if (RedrawVisual != null)
            {
                RedrawVisual.Draw();
            }
        }

        public bool Contains(Point point)
        {
            return Bounds.Contains(point);
        }

        private bool isPrimed = false;
        public bool IsPrimed
        {
            get
            {
                return isPrimed;
            }
            set
            {
                // Setting the same value returns early, so repeated hover updates don't cause
                // redundant redraws.
                if ( isPrimed == value)
                {
                    return;
                }

                isPrimed = value;
                Redraw();
            }
        }

        public abstract bool IsEngaged { get; set; }
    }
}
