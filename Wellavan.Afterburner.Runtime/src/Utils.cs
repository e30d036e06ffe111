/*
 * Runtime helpers that name the current AppDomain for display and for files, trim runtime frames
 * from stack traces, capture stack traces only when options need them, and log internal exceptions
 * through DeadlockMonitor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Wellavan.Afterburner.Common;
using Wellavan.Afterburner.Runtime.Features.DeadlockDetection;

namespace Wellavan.Afterburner.Runtime
{
    static internal class Utils
    {
        public static string GetAppDomainName()
        {
            return AppDomain.CurrentDomain.Id + " [" + AppDomain.CurrentDomain.FriendlyName + "]";
        }

        public static string GetAppDomainFileName()
        {
            string friendlyName = AppDomain.CurrentDomain.FriendlyName;
            // Each character that is invalid in a file name becomes '.', and the id and name are
            // joined without the space that GetAppDomainName uses; a domain with id 3 named "x/y"
            // yields "3[x.y]".
            var invalidFileNameCharsSet = new HashSet<char>(Path.GetInvalidFileNameChars());
            var characters = new StringBuilder();
            foreach (char ch in friendlyName)
                characters.Append(invalidFileNameCharsSet.Contains(ch) ? '.' : ch);
            return AppDomain.CurrentDomain.Id + "[" + characters + "]";
        }

        public static string StripAfterburnerFrames(string stackTrace)
        {
            if(stackTrace == null)
                return "   at unknown location\r\n";
            var stringReader = new StringReader(stackTrace);
            string line;
            StringBuilder stringBuilder = new StringBuilder();
            while ((line = stringReader.ReadLine()) != null)
            {
                // Any line that mentions the runtime or common namespace is dropped, and every
                // kept line ends in "\r\n" whatever the input's line ending was.
                if (line.Contains("Wellavan.Afterburner.Runtime") || line.Contains("Wellavan.Afterburner.Common")) 
                    continue;

                stringBuilder.Append(line);

                stringBuilder.Append("\r\n");
            }
            return stringBuilder.ToString();
        }

        public static string GetStackTrace(AfterburnerOptions afterburnerOptions)
        {
            try
            {
                // File and line info are captured only when deadlock prediction is on, or when
                // detection with stacks is on; otherwise the result is null, which
                // StripAfterburnerFrames renders as an unknown-location line.
                return (afterburnerOptions.DeadlockPredictionEnabled || (afterburnerOptions.DeadlockDetectionEnabled && afterburnerOptions.DeadlockDetectionStacks))
                           ? new StackTrace(true).ToString()
                           : null;
            }
            catch (ThreadInterruptedException ex)
            {
                throw new UserException(ex);
            }
        }

        public static void LogInternalException(Exception ex, String source)
        {
            LogInternalException(ex, source, false);
        }

        public static void LogInternalException(Exception ex, String source, bool onThisThread)
        {
            if (onThisThread)
            {
                DeadlockMonitor.Instance.LogInternalException(ex, source);
            }
            else
            {
                // By default, logging is queued as work for DeadlockMonitor tagged with the
                // current thread rather than run here; the queued function sets no thread state
                // and returns DeadlockCheckInstruction.None.
                DeadlockMonitor.Instance.EnqueueFunc(Thread.CurrentThread, (out Features.DeadlockDetection.ThreadState threadState) =>
                {
                    threadState = null;
                    DeadlockMonitor.Instance.LogInternalException(ex, source);
                    return DeadlockMonitor.DeadlockCheckInstruction.None;
                });
            }
        }
    }
}
