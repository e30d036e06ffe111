using System;

namespace Wellavan.Afterburner.ThreadsMap
{
    /// <summary>
    /// What sets a target action off. Prime marks actions that highlight while the mouse is over
    /// them.
    /// </summary>
    [Flags]
    public enum Trigger
    {
        None = 0,
        Click = 1,
        Hover = 2,
        Prime = 4
    }
}
