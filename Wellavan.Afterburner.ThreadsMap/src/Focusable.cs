/*
 * Named focus group. A static registry maps each key to one Focusable, and each Focusable holds
 * the board visuals that depend on it. Toggling one makes it the only focused group and dims every
 * other group, or restores them all when toggled off. It then redraws each affected visual once.
 */
using System.Collections.Generic;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class Focusable
    {
        /// <summary>
        /// Static across all boards; Reset empties it.
        /// </summary>
        private static IDictionary<object, Focusable> focusables = new Dictionary<object, Focusable>();

        private readonly Board board;
        private readonly HashSet<BoardVisual> boardVisuals = new HashSet<BoardVisual>();
        private bool highlighted = true;

        public Focusable(Board board, object key)
        {
            this.board = board;
            Key = key;
            // Dictionary.Add throws for a key that is already registered, so a key needs Reset
            // before it can be reused.
            focusables.Add(key, this);
        }

        public object Key { get; private set; }

        public void AddBoardVisual(BoardVisual boardVisual)
        {
            boardVisuals.Add(boardVisual);
        }

        public bool Focused { get; private set; }

        public void ToggleFocus()
        {
            // Starts with this group's own visuals, which are redrawn whether or not their
            // highlight changed.
            var highlightChanged = new HashSet<BoardVisual>(boardVisuals);

            Highlighted = true;
            Focused = !Focused;

            if (Focused)
            {
                foreach(var boardVisual in boardVisuals)
                {
                    var connectorBoardVisual = boardVisual as ConnectorVisual;
                    if (connectorBoardVisual != null)
                    {
                        // Connectors of the newly focused group move to the front so other visuals
                        // do not cover them.
                        board.BringToFront(connectorBoardVisual);
                    }
                }
            }

            foreach(var otherFocusable in focusables.Values)
            {
                if (otherFocusable != this)
                {
                    var otherFocusableWasHighlighted = otherFocusable.Highlighted;

                    // Example: with groups A, B and C, focusing A dims B and C. Toggling A again
                    // highlights both.
                    otherFocusable.Highlighted = !Focused;
                    if (otherFocusable.Highlighted != otherFocusableWasHighlighted)
                    {
                        foreach (var boardVisual in otherFocusable.boardVisuals)
                            highlightChanged.Add(boardVisual);
                    }

                    otherFocusable.Focused = false;
                }
            }

            // Because this is a HashSet, a visual shared by several groups is drawn only once.
            foreach (var boardVisual in highlightChanged)
                boardVisual.Draw();
        }

        public bool Highlighted
        {
            get { return highlighted; }
            private set
            {
                if (highlighted == value)
                    return;

                highlighted = value;
            }
        }

        public static Focusable Get(object key)
        {
            Focusable focusable;
            if (!focusables.TryGetValue(key, out focusable))
                return null;

            return focusable;
        }

        public static void Reset()
        {
            focusables.Clear();
        }
    }
}
