using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wellavan.Afterburner.ThreadsMap
{
    /// <summary>
    /// A panel on the board that shows a target action's content on a PopBackground. Opening adds
    /// it to the board and expands the background; closing collapses it and then removes it.
    /// </summary>
    internal class Popover : ContentControl
    {
        private readonly Board board;
        private readonly PopBackground popBackground;
        private bool isOpen;

        public Popover(Board board, UIElement child, Color backgroundColor, TargetAction targetAction)
        {
            this.board = board;
            popBackground = CreateBackground(child, backgroundColor, () => this.board.Children.Remove(this), targetAction);
            Content = popBackground;
            // The caller places the popover at the content's top-left corner; the background
            // reaches MARGIN beyond it on every side.
            Margin = new Thickness(-PopBackground.MARGIN, -PopBackground.MARGIN, 0, 0);
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;
                if (isOpen && !board.Children.Contains(this))
                {
                    board.Children.Add(this);
                }
                popBackground.Expanded = isOpen;
            }
        }

        /// <summary>
        /// The bounds a popover opened with its content's top-left corner at position takes, for
        /// content of the given size.
        /// </summary>
        public static Rect GetOpenedBounds(Point position, Size size)
        {
            return new Rect(position.X - PopBackground.MARGIN, position.Y - PopBackground.MARGIN, size.Width + PopBackground.MARGIN * 2, size.Height + PopBackground.MARGIN * 2);
        }

        /// <summary>
        /// A PopBackground around child, sized from the child's desired size.
        /// </summary>
        public static PopBackground CreateBackground(UIElement child, Color backgroundColor, System.Action onCollapsing, TargetAction targetAction)
        {
            var popBackground = new PopBackground(child, backgroundColor, onCollapsing, targetAction);
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            popBackground.Initialize();
            return popBackground;
        }
    }
}
