/*
 * Base for everything drawn on a Board. Subclasses supply DrawInternal, Key and Highlighted, and
 * register clickable or hoverable regions through AddTargetAction and AddTargetTooltip. Draw wraps
 * DrawInternal so that visuals that are not highlighted render at half opacity.
 * GetTriggersIfTriggered takes a Board-relative point, maps it into this visual, and moves the
 * click, hover and primed state between the registered target actions. IsClicked, IsHovered and
 * IsPrimed then read or set that state on whichever action is current. Popover actions from all
 * instances also go into one static list, whose combined engaged bounds EngagedBounds reports
 * until ResetEngagedBounds clears it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;
using GraphVizNet;

namespace Wellavan.Afterburner.ThreadsMap
{
    public abstract class BoardVisual : DrawingVisual
    {
        /// <summary>
        /// Static, so it is shared by every BoardVisual instance. It is filled by the popover
        /// overload of AddTargetAction and emptied only by ResetEngagedBounds.
        /// </summary>
        private static readonly IList<PopoverTargetAction> popoverTargetActions = new List<PopoverTargetAction>();
        
        /// <summary>
        /// GetTriggersIfTriggered checks these in insertion order, so an earlier action wins where
        /// bounds overlap.
        /// </summary>
        private readonly IList<TargetAction> targetActions = new List<TargetAction>();

        protected double? preferredWidth;
        protected double? preferredHeight;

        /// <summary>
        /// Black at 0.5 opacity, used as an opacity mask so that visuals that are not highlighted
        /// draw half transparent. It is frozen in the static constructor.
        /// </summary>
        private static readonly SolidColorBrush dimmedVisualBrush = new SolidColorBrush(Colors.Black){ Opacity = 0.5 };

        /// <summary>
        /// Explicit sizes set through Width and Height. When one is null, the preferred size is
        /// used instead.
        /// </summary>
        private double? setWidth;
        private double? setHeight;

        private TargetAction currentClickTargetAction;
        private TargetAction currentHoverTargetAction;
        private TargetAction currentPrimedTargetAction;

        static BoardVisual() => dimmedVisualBrush.Freeze();

        public BoardVisual(Board board)
        {
            Board = board;
        }

        public virtual double Width
        {
            // An explicit value wins, then preferredWidth, otherwise -1. A result that is not
            // positive makes Draw skip the dimming clip.
            get { return setWidth ?? (preferredWidth == null ? -1 : preferredWidth.Value); }
            set { setWidth = value; }
        }

        public virtual double Height
        {
            get { return setHeight ?? (preferredHeight == null ? -1 : preferredHeight.Value); }
            set { setHeight = value; }
        }

        public abstract string Key { get; }

        public virtual List<BoardVisual> BeforeLayout(VizGraph inGraph)
        {
            return new List<BoardVisual>();
        }

        public virtual void AfterLayout()
        { }

        public virtual void Draw()
        {
            bool highlighted = Highlighted;
        
            // RenderOpen replaces whatever this visual drew before, so each call redraws from
            // scratch.
            var dc = RenderOpen();

            // Dimming needs a positive size for the clip rectangle. With -1 from an unset size,
            // the visual draws at full opacity even when it is not highlighted.
            if (!highlighted && Width > 0 && Height > 0)
            {
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, Width, Height)));
                dc.PushOpacityMask(dimmedVisualBrush);
            }

            DrawInternal(dc);

            if (!highlighted && Width > 0 && Height > 0)
            {
                // These two pops undo the clip and the opacity mask pushed above, under the same
                // condition, so the push and pop stack stays balanced.
                dc.Pop();
                dc.Pop();
            }

            dc.Close();
        }

        protected abstract void DrawInternal(DrawingContext dc);

        public event Action OnTransformChanged;

        public void RaiseOnTransformChanged()
        {
            if (OnTransformChanged != null)
                OnTransformChanged();
        }

        public virtual void Reset()
        {}

        public virtual void BringToFront(BoardVisual boardVisual)
        {
            Board.BringToFront(boardVisual);
        }

        public static Rect? EngagedBounds
        {
            get
            {
                if (popoverTargetActions.Count == 0)
                    return null;

                // Rect is a struct, so Union widens this local copy. For example, (0,0,10,10)
                // united with (20,5,10,10) gives (0,0,30,15).
                var bounds = popoverTargetActions[0].EngagedBounds;
                for (int i = 1; i < popoverTargetActions.Count; i++)
                    bounds.Union(popoverTargetActions[i].EngagedBounds);

                return bounds;
            }
        }

        public static void ResetEngagedBounds()
        {
            popoverTargetActions.Clear();
        }

        /// <summary>
        /// Returns the OR of the Trigger flags of the actions that were hit, or Trigger.None when
        /// no action contains the point.
        /// </summary>
        public Trigger GetTriggersIfTriggered(Point point, Trigger trigger)
        {
            var triggersTriggered = Trigger.None;
            bool primedTargetActionFound = false;
            bool engagedTargetActionFound = false;

            // The incoming point is in Board coordinates. Going through screen coordinates
            // converts it into this visual's own space, where the target action bounds live.
            point = PointFromScreen(Board.PointToScreen(point));

            foreach (var targetAction in targetActions)
            {
                if (targetAction.Contains(point))
                {
                    // Only the first containing action whose flags overlap the requested trigger
                    // becomes the current click or hover action.
                    if (((targetAction.Trigger & trigger) != 0) && !engagedTargetActionFound)
                    {
                        var prevTargetAction = trigger == Trigger.Click ? currentClickTargetAction : currentHoverTargetAction;
                        // Moving to a different action carries the engaged state across. For
                        // example, if the previous hover action was engaged, the new one becomes
                        // engaged and the old one is set to false.
                        if (prevTargetAction != null && prevTargetAction != targetAction)
                        {
                            targetAction.IsEngaged = prevTargetAction.IsEngaged;
                            prevTargetAction.IsEngaged = false;
                        }

                        if (trigger == Trigger.Click)
                            currentClickTargetAction = targetAction;
                        else if (trigger == Trigger.Hover)
                            currentHoverTargetAction = targetAction;
                        triggersTriggered |= targetAction.Trigger;
                        engagedTargetActionFound = true;
                    }

                    // Priming happens only on hover. It goes to the first containing action that
                    // carries the Prime flag, and the primed state is handed over the same way.
                    if (((trigger == Trigger.Hover) && ((targetAction.Trigger & Trigger.Prime) != 0) && !primedTargetActionFound))
                    {
                        if (currentPrimedTargetAction != null && currentPrimedTargetAction != targetAction)
                        {
                            targetAction.IsPrimed = currentPrimedTargetAction.IsPrimed;
                            currentPrimedTargetAction.IsPrimed = false;
                        }

                        currentPrimedTargetAction = targetAction;
                        triggersTriggered |= targetAction.Trigger;
                        primedTargetActionFound = true;
                    }

                    // Stops once both a trigger match and a prime match are found. Otherwise the
                    // scan continues through later overlapping actions.
                    if (primedTargetActionFound && engagedTargetActionFound)
                        break;
                }
            }

            return triggersTriggered;
        }

        public bool IsClicked
        {
            // Reflects the engaged state of the action last chosen for clicks. It is false when no
            // action has been chosen yet.
            get { return currentClickTargetAction == null ? false : currentClickTargetAction.IsEngaged; }
            set
            {
                if (currentClickTargetAction != null)
                    currentClickTargetAction.IsEngaged = value;
            }
        }

        public bool IsHovered
        {
            get { return currentHoverTargetAction == null ? false : currentHoverTargetAction.IsEngaged; }
            set
            {
                if (currentHoverTargetAction != null)
                    currentHoverTargetAction.IsEngaged = value;
            }
        }

        public bool IsPrimed
        {
            get { return currentPrimedTargetAction == null ? false : currentPrimedTargetAction.IsPrimed; }
            set
            {
                if (currentPrimedTargetAction != null)
                    currentPrimedTargetAction.IsPrimed = value;
            }
        }

        public abstract bool Highlighted { get; }

        public Board Board { get; private set; }

        protected TargetAction AddTargetAction(Rect bounds, Action command, Trigger trigger)
        {
            return AddTargetAction(bounds, command, trigger, this);
        }

        protected TargetAction AddTargetAction(Rect bounds, Action command, Trigger trigger, BoardVisual redrawVisual)
        {
            // Prime is always added, so every command region can be primed on hover in addition to
            // the requested trigger.
            var targetAction = new CommandTargetAction(bounds, command, trigger | Trigger.Prime, redrawVisual);

            targetActions.Add(targetAction);
            return targetAction;
        }

        protected TargetAction AddTargetAction(Rect bounds, Size engagedSize, Func<UIElement> constructor, Color backgroundColor, Trigger trigger)
        {
            return AddTargetAction(bounds, engagedSize, constructor, backgroundColor, trigger, this);
        }

        protected TargetAction AddTargetAction(Rect bounds, Size engagedSize, Func<UIElement> constructor, Color backgroundColor, Trigger trigger, BoardVisual redrawVisual)
        {
            // Also recorded in the static popover list, so its engaged bounds count toward
            // EngagedBounds.
            var targetAction = new PopoverTargetAction(this, bounds, engagedSize, constructor, backgroundColor, trigger | Trigger.Prime, redrawVisual);

            targetActions.Add(targetAction);
            popoverTargetActions.Add(targetAction);
            return targetAction;
        }

        protected TargetAction AddTargetTooltip(Rect bounds, string text)
        {
            // Tooltip actions are kept only per instance and do not contribute to EngagedBounds.
            var targetAction = new TooltipTargetAction(this, bounds, text, null);

            targetActions.Add(targetAction);
            return targetAction;
        }
    }
}
