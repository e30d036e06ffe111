/*
 * Target action that runs a callback instead of holding state. Engaging it invokes the command,
 * and it always reports itself as not engaged, so it never stays clicked or hovered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Wellavan.Afterburner.Runtime.Features.ThreadsMap;

namespace Wellavan.Afterburner.ThreadsMap
{
    internal class CommandTargetAction : TargetAction
    {
        private readonly Action command;

        public CommandTargetAction(Rect bounds, Action command, Trigger trigger, BoardVisual redrawVisual)
            : base(bounds, trigger, redrawVisual)
        {
            this.command = command;
        }

        public override bool IsEngaged
        {
            get
            {
                return false;
            }
            set
            {
                // Setting false does nothing.
                if (value)
                    command();
            }
        }
    }
}
