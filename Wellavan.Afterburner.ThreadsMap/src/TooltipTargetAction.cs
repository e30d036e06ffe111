/*
 * Shows a text tooltip on the board while a hover engages it, and removes the tooltip when
 * disengaged.
 */
using System.Windows;
using System.Windows.Controls;

namespace Wellavan.Afterburner.ThreadsMap {
	class TooltipTargetAction : TargetAction {
		private readonly BoardVisual boardVisual;
		private readonly string text;

		private ToolTip myTooltip;

		public TooltipTargetAction(BoardVisual boardVisual, Rect bounds, string text, BoardVisual redrawVisual)
			: base(bounds, Trigger.Hover, redrawVisual) {
			this.boardVisual = boardVisual;
			this.text = text;
		}

		public override bool IsEngaged {
			get {
				return myTooltip != null && myTooltip.IsOpen;
			}
			set {
				if (value) {
					// A tooltip is created only when none exists. It is assigned as the board's
					// ToolTip and opened at once.
					if (myTooltip == null) {
						boardVisual.Board.ToolTip = myTooltip = new ToolTip();
						myTooltip.Content = text;
						myTooltip.IsOpen = true;
					}
				}
				else {
					if (myTooltip != null) {
						myTooltip.IsOpen = false;
						// This clears both the board's tooltip and the field, so the next hover
						// creates a new one.
						boardVisual.Board.ToolTip = myTooltip = null;
					}
				}
			}
		}
	}
}
