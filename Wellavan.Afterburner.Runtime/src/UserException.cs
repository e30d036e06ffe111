/*
 * Wraps exceptions meant for user code so that runtime entry points can catch them and then throw
 * either the wrapper or the original exception.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Wellavan.Afterburner.Runtime
{
    internal class UserException: Exception
    {
        public UserException(Exception innerException)
            : base("UserException", innerException)
        { }

        public void Rethrow()
        {
            StackTrace stackTrace;
            while (true)
            {
                try
                {
                    stackTrace = new StackTrace();
                }
                catch (ThreadInterruptedException)
                {
                    continue;
                }

                break;
            }
            // Frame 0 is Rethrow and frame 1 is the catching method; frame 2 is that method's
            // caller. A caller in this module gets the wrapper again, and any other caller gets
            // the inner exception.
            var possibleFirstUserCodeStackFrame = stackTrace.GetFrame(POSSIBLE_FIRST_USER_CODE_STACK_FRAME);
            Module frameModule = possibleFirstUserCodeStackFrame.GetMethod().Module;
            Module thisModule = GetType().Module;
            if ((object)frameModule == (object)thisModule)
                throw this;
            else
                throw InnerException;
        }

        private const int POSSIBLE_FIRST_USER_CODE_STACK_FRAME = 2;
    }
}
