using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Wellavan.Afterburner.Runtime
{
    /// <summary>
    /// Short readable names for objects in reports and logs: a thread as "Thread 5(name)", other
    /// objects as type, identity hash and their own text, e.g. "System.Object=0x2A".
    /// </summary>
    internal static class PrettyPrinter
    {
        public static string ToPrettyString(object obj)
        {
            if (obj == null)
                return "null";

            Thread thread = obj as Thread;
            if (thread != null)
            {
                return string.IsNullOrEmpty(thread.Name)
                    ? "Thread " + thread.ManagedThreadId
                    : "Thread " + thread.ManagedThreadId + "(" + thread.Name + ")";
            }

            string typeString = obj.GetType().ToString();
            string objString;
            try
            {
                // User objects may throw from ToString.
                objString = obj.ToString();
            }
            catch
            {
                objString = "Exception in ToString()";
            }

            if (objString == null || typeString.Equals(objString))
                return string.Format(CultureInfo.InvariantCulture, "{0}=0x{1:X}", typeString, RuntimeHelpers.GetHashCode(obj));

            return string.Format(CultureInfo.InvariantCulture, "{0}=0x{1:X}({2})", typeString, RuntimeHelpers.GetHashCode(obj), objString);
        }
    }
}
