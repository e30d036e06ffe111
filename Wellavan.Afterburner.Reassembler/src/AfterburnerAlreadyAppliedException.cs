namespace Wellavan.Afterburner.Reassembler
{
    using System;

    /// <summary>
    /// Thrown when the disassembled IL already references Wellavan.Afterburner.Runtime, so the
    /// assembly is not instrumented twice.
    /// </summary>
    public class AfterburnerAlreadyAppliedException : Exception
    {
        public AfterburnerAlreadyAppliedException()
            : base()
        { }
    }
}
