/*
 * Exception whose message is the text of a deadlock report.
 */
using System;

namespace Wellavan.Afterburner.Runtime.Features.DeadlockDetection
{
    public class DeadlockException : Exception
    {
        public DeadlockException(string desc)
            : base(desc)
        {
        }
    }
}
