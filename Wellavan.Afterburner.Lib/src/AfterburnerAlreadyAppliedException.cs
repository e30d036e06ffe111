/*
 * Exception type for the already-applied case, carrying no message or data.
 */
using System;

namespace Wellavan.Afterburner.Lib
{
    public class AfterburnerAlreadyAppliedException : Exception
    {
        public AfterburnerAlreadyAppliedException() { }
    }
}
