/*
 * Opens a Popover on the board at the top-left of its bounds while engaged, and closes it when
 * disengaged. The bounds are in boardVisual coordinates, so they are converted to screen
 * coordinates and then into the board's own coordinates to place the popover on its canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wellavan.Afterburner.ThreadsMap {
	class PopoverTargetAction : TargetAction {
		private readonly BoardVisual boardVisual;
		private readonly Size engagedSize;
		private readonly Func<UIElement> constructor;
		private readonly Color backgroundColor;

		private Popover myPopover;

		public PopoverTargetAction(BoardVisual boardVisual, Rect bounds, Size engagedSize, Func<UIElement> constructor, Color backgroundColor, Trigger trigger, BoardVisual redrawVisual)
			: base(bounds, trigger, redrawVisual) {
			this.boardVisual = boardVisual;
			this.engagedSize = engagedSize;
			this.constructor = constructor;
			this.backgroundColor = backgroundColor;
		}

		public Rect EngagedBounds {
			get {
				// The opened bounds come from the screen position of the bounds' top-left corner
				// and the fixed engaged size.
				return Popover.GetOpenedBounds(boardVisual.PointToScreen(new Point(Bounds.Left, Bounds.Top)), engagedSize);
			}
		}

		public override bool IsEngaged {
			get {
				return myPopover != null && myPopover.IsOpen;
			}
			set {
				if (value) {
					// An existing popover is not rebuilt. Each time a popover is created, its
					// content comes fresh from the constructor delegate.
					if (myPopover == null) {
						Point screenPosition = boardVisual.PointToScreen(new Point(Bounds.Left, Bounds.Top));
						Point position = boardVisual.Board.PointFromScreen(screenPosition);

						myPopover = new Popover(boardVisual.Board, constructor(), backgroundColor, this);
						Canvas.SetLeft(myPopover, position.X);
						Canvas.SetTop(myPopover, position.Y);
						myPopover.IsOpen = true;
					}
				}
				else {
					if (myPopover != null) {
						myPopover.IsOpen = false;
						// Dropping the reference makes the getter report false and lets the next
						// engage build a new popover.
						myPopover = null;
					}
				}
			}
		}
	}
}
