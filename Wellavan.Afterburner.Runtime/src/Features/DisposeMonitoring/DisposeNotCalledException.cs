/*
 * Carries a report of an undisposed object without being thrown. The constructor captures the call
 * stack with file information and formats, with invariant culture, a message naming the object,
 * the constructing thread and that stack. Message and StackTrace are overridden to return these
 * captured values.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Wellavan.Afterburner.Runtime.Features.DisposeMonitoring
{
    internal class DisposeNotCalledException : Exception
    {
        private const int SKIP_FRAMES = 3;
        private readonly StackTrace _stackTraceAtCreation;
        private readonly string _message;

        public DisposeNotCalledException(Object instance)
        {
            // Skips the first SKIP_FRAMES (3) frames of the current stack and keeps file and line
            // information where symbols allow.
            _stackTraceAtCreation = new StackTrace(SKIP_FRAMES, true);
            _message = string.Format(CultureInfo.InvariantCulture, "\r\nEncountered undisposed {0} constructed by {1} at:\r\n{2}\r\n", PrettyPrinter.ToPrettyString(instance), PrettyPrinter.ToPrettyString(Thread.CurrentThread), _stackTraceAtCreation);
        }

        public override string Message
        {
            get
            {
                return _message;
            }
        }

        /// <summary>
        /// Returns the creation-time stack, because a never-thrown exception would otherwise have
        /// no stack trace.
        /// </summary>
        public override string StackTrace
        {
            get
            {
                return _stackTraceAtCreation.ToString();
            }
        }
    }
}
