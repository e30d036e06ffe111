/*
 * Hosts a child element inside a semi-transparent panel with soft, fading edges, and reveals or
 * hides it through an animated opacity mask. The constructor places the child on the canvas, inset
 * by MARGIN on every side, and builds three gradient stops whose middle stop is animated.
 * Initialize must run after the child has been measured, because it sizes the control from the
 * child's DesiredSize and builds the mask from those stops. Setting Expanded animates the colour
 * and offset of the middle stop, which sweeps the visible region in or out, and calls the
 * collapsing callback when a collapse finishes. OnRender paints the panel and its fading rim
 * around the child.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wellavan.Afterburner.ThreadsMap {
	public partial class PopBackground : UserControl {
		private const double BORDER = 10;
		private const double PADDING = 10;
		/// <summary>
		/// MARGIN is the distance from the control's edge to the child: a 10-unit fading rim plus
		/// 10 units of solid background.
		/// </summary>
		public const double MARGIN = BORDER + PADDING;
		private static readonly TimeSpan ANIMATION_DURATION = TimeSpan.FromMilliseconds(300);
		private static readonly Transform offsetTransform;

		private readonly UIElement child;
		private readonly Action onCollapsing;
		private readonly TargetAction targetAction;

		private readonly GradientStopCollection gradientStopCollection;
		private readonly Color transparentBackground;
		private readonly Color semitransparentBackground;

		private GradientStop animatedGradientStop;
		private bool expanded;

		public PopBackground(UIElement child, Color color, Action onCollapsing, TargetAction targetAction) {
			InitializeComponent();
			this.child = child;

			Canvas.SetLeft(child, MARGIN);
			Canvas.SetTop(child, MARGIN);
			Canvas.SetRight(child, MARGIN);
			Canvas.SetBottom(child, MARGIN);
			canvas.Children.Add(child);

			// Both colours keep the RGB of the given colour. The fully transparent one is the
			// outer end of the fades, and the one with alpha 235 fills the panel body.
			transparentBackground = new Color { A = 0, R = color.R, G = color.G, B = color.B };
			semitransparentBackground = new Color { A = 235, R = color.R, G = color.G, B = color.B };

			this.onCollapsing = onCollapsing;
			this.targetAction = targetAction;

			// The stops run from opaque black at 0, through the animated stop, to transparent at
			// 1. While the animated stop sits at offset 0 and is transparent, the mask hides
			// everything past the start.
			gradientStopCollection = new GradientStopCollection();
			var gsBlack = new GradientStop(Colors.Black, 0);
			gsBlack.Freeze();

			gradientStopCollection.Add(gsBlack);
			animatedGradientStop = new GradientStop(Colors.Transparent, 0);
			gradientStopCollection.Add(animatedGradientStop);

			var gsTransparent = new GradientStop(Colors.Transparent, 1);
			gsTransparent.Freeze();
			gradientStopCollection.Add(gsTransparent);
		}

		public void Initialize() {
			// The control is the child's measured size plus 40 on each axis, which is MARGIN on
			// every side. A 100 by 50 child gives a 140 by 90 control.
			Width = child.DesiredSize.Width + PADDING * 4;
			Height = child.DesiredSize.Height + PADDING * 4;

			DrawingGroup drawingGroup = new DrawingGroup();
			var maskRectangleGeometry = new RectangleGeometry(new Rect(0, 0, Width, Height));
			maskRectangleGeometry.Freeze();

			// The same stops are applied horizontally (angle 0) to the rectangle's fill and
			// vertically (angle 90) as the group's own mask. As a result, the opaque region grows
			// along both axes from the top-left corner.
			drawingGroup.Children.Add(new GeometryDrawing(new LinearGradientBrush(gradientStopCollection, 0), null, maskRectangleGeometry));
			drawingGroup.OpacityMask = new LinearGradientBrush(gradientStopCollection, 90);
			OpacityMask = new DrawingBrush(drawingGroup);
		}

		public bool Expanded {
			get { return expanded; }
			set {
				// Setting the same value again is ignored, so no animation restarts.
				if (expanded == value) {
					return;
				}

				expanded = value;

				// The target colour is black with alpha 255 when expanding and alpha 0 when
				// collapsing. Together with the offset moving to 1 or 0 over 300 ms, this widens
				// or closes the opaque part of the mask.
				ColorAnimation colorAnimation = new ColorAnimation(new Color { A = (byte)(expanded ? 255 : 0) }, new Duration(ANIMATION_DURATION));
				DoubleAnimation offsetAnimation = new DoubleAnimation(expanded ? 1 : 0, new Duration(ANIMATION_DURATION));
				if (!expanded && onCollapsing != null) {
					// The callback runs only on collapse, and only after the offset animation has
					// finished, so it fires once the hide is complete.
					offsetAnimation.Completed += (sender, e) => { onCollapsing(); };
				}

				colorAnimation.Freeze();
				offsetAnimation.Freeze();

				animatedGradientStop.BeginAnimation(GradientStop.ColorProperty, colorAnimation);
				animatedGradientStop.BeginAnimation(GradientStop.OffsetProperty, offsetAnimation);
			}
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
			base.OnMouseLeftButtonUp(e);
			// Marking the event handled keeps the release from reaching handlers in parent
			// elements. Releasing the button over the panel disengages its target action.
			e.Handled = true;
			targetAction.IsEngaged = false;
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			// The move is marked handled so it does not bubble to parent elements.
			e.Handled = true;
		}

		protected override void OnRender(DrawingContext dc) {
			base.OnRender(dc);

			var debugVisuals = false;

			// visibleWidth spans the child plus PADDING on each side, and childWidth gives back
			// the child's own width. With a Width of 140 these are 120 and 100.
			var visibleWidth = Width - MARGIN;
			var visibleHeight = Height - MARGIN;
			var childWidth = Width - PADDING * 4;
			var childHeight = Height - PADDING * 4;

			// This shifts the origin to the child's top-left corner, so the shapes below are laid
			// out around the child.
			dc.PushTransform(offsetTransform);

			//Middle rect
			Brush brush = new SolidColorBrush(semitransparentBackground);
			brush.Freeze();
			// The solid body covers the child plus PADDING around it. For a 140 by 90 control it
			// spans 10 to 130 horizontally and 10 to 80 vertically in control coordinates.
			dc.DrawRectangle(brush, null, new Rect(-PADDING, -PADDING, visibleWidth, visibleHeight));
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Red, 1), new Rect(0, 0, 0, 0));
				dc.DrawRectangle(null, new Pen(Brushes.Green, 1), new Rect(0, 0, childWidth, childHeight));
			}

			//Top Middle rect
			brush = new LinearGradientBrush(transparentBackground, semitransparentBackground, 90);
			brush.Freeze();
			// The top strip fills the outer band and fades from transparent at the top to the body
			// colour.
			dc.DrawRectangle(brush, null, new Rect(-PADDING, -BORDER - PADDING, visibleWidth, PADDING));
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(-PADDING, -BORDER - PADDING, visibleWidth, PADDING));
			}

			//Top Left Arc
			StreamGeometry tla = new StreamGeometry();
			// This draws a quarter-circle wedge of radius PADDING on the body's top-left corner.
			// The radial gradient is centred on that corner, so it fades outward.
			using (var context = tla.Open()) {
				context.BeginFigure(new Point(-PADDING, -PADDING), true, true);
				context.LineTo(new Point(-PADDING, -BORDER - PADDING), false, true);
				context.ArcTo(new Point(-BORDER - PADDING, -PADDING), new Size(PADDING, PADDING), 0, false, SweepDirection.Counterclockwise, false, true);
			}
			tla.Freeze();
			brush = new RadialGradientBrush(semitransparentBackground, transparentBackground) { GradientOrigin = new Point(1, 1), Center = new Point(1, 1), RadiusX = 1, RadiusY = 1 };
			brush.Freeze();
			dc.DrawGeometry(brush, null, tla);
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(-BORDER - PADDING, -BORDER - PADDING, PADDING, PADDING));
			}

			//Top Right Arc
			StreamGeometry tra = new StreamGeometry();
			using (var context = tra.Open()) {
				context.BeginFigure(new Point(childWidth + PADDING, -PADDING), true, true);
				context.LineTo(new Point(childWidth + PADDING, -BORDER - PADDING), false, true);
				context.ArcTo(new Point(childWidth + MARGIN, -PADDING), new Size(PADDING, PADDING), 0, false, SweepDirection.Clockwise, false, true);
			}
			tra.Freeze();
			brush = new RadialGradientBrush(semitransparentBackground, transparentBackground) { GradientOrigin = new Point(0, 1), Center = new Point(0, 1), RadiusX = 1, RadiusY = 1 };
			brush.Freeze();
			dc.DrawGeometry(brush, null, tra);
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(childWidth + PADDING, -BORDER - PADDING, PADDING, PADDING));
			}

			//Left Rect
			brush = new LinearGradientBrush(transparentBackground, semitransparentBackground, 0);
			brush.Freeze();
			// The left strip fades from left to right into the body, matching the top strip.
			dc.DrawRectangle(brush, null, new Rect(-BORDER - PADDING, -PADDING, PADDING, visibleHeight));
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(-BORDER - PADDING, -PADDING, PADDING, visibleHeight));
			}

			//Bottom Left Arc
			StreamGeometry bla = new StreamGeometry();
			using (var context = bla.Open()) {
				context.BeginFigure(new Point(-PADDING, childHeight + PADDING), true, true);
				context.LineTo(new Point(-BORDER - PADDING, childHeight + PADDING), false, true);
				context.ArcTo(new Point(-PADDING, childHeight + MARGIN), new Size(PADDING, PADDING), 0, false, SweepDirection.Counterclockwise, false, true);
			}
			bla.Freeze();
			brush = new RadialGradientBrush(semitransparentBackground, transparentBackground) { GradientOrigin = new Point(1, 0), Center = new Point(1, 0), RadiusX = 1, RadiusY = 1 };
			brush.Freeze();
			dc.DrawGeometry(brush, null, bla);
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(-BORDER - PADDING, childHeight + PADDING, PADDING, PADDING));
			}

			//Bottom Middle rect
			brush = new LinearGradientBrush(semitransparentBackground, transparentBackground, 90);
			brush.Freeze();
			// The bottom strip starts at childHeight + PADDING, the body's lower edge, and fades
			// downward.
			dc.DrawRectangle(brush, null, new Rect(-PADDING, childHeight + PADDING, visibleWidth, PADDING));
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(-PADDING, childHeight + PADDING, visibleWidth, PADDING));
			}

			//Bottom Right Arc
			StreamGeometry bra = new StreamGeometry();
			using (var context = bra.Open()) {
				context.BeginFigure(new Point(childWidth + PADDING, childHeight + PADDING), true, true);
				context.LineTo(new Point(childWidth + MARGIN, childHeight + PADDING), false, true);
				context.ArcTo(new Point(childWidth + PADDING, childHeight + MARGIN), new Size(PADDING, PADDING), 0, false, SweepDirection.Clockwise, false, true);
			}
			bra.Freeze();
			brush = new RadialGradientBrush(semitransparentBackground, transparentBackground) { GradientOrigin = new Point(0, 0), Center = new Point(0, 0), RadiusX = 1, RadiusY = 1 };
			brush.Freeze();
			dc.DrawGeometry(brush, null, bra);
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(childWidth + PADDING, childHeight + PADDING, PADDING, PADDING));
			}

			//Right Rect
			brush = new LinearGradientBrush(semitransparentBackground, transparentBackground, 0);
			brush.Freeze();
			// The right strip fades outward to transparent. Together, the four strips and four
			// corners fill the outer band from the body to the control's edge.
			dc.DrawRectangle(brush, null, new Rect(childWidth + PADDING, -PADDING, PADDING, visibleHeight));
			if (debugVisuals) {
				dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(childWidth + PADDING, -PADDING, PADDING, visibleHeight));
			}

			dc.Pop();//offsetTransform
		}

		static PopBackground() {
			// A single frozen translation by MARGIN is shared by every instance.
			offsetTransform = new TranslateTransform(MARGIN, MARGIN);
			offsetTransform.Freeze();
		}
	}
}
