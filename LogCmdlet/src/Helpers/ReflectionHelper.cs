/*
 * Names a method on the current call stack in the form Type.Method.
 */
using System.Diagnostics;

namespace LogCmdlet.Helpers
{
    static class ReflectionHelper
    {
        /// <summary>
        /// Depth counts from this method as frame 0, and any failure, such as a depth past the end
        /// of the stack, returns null.
        /// </summary>
        internal static string GetFullMethodName(int frameDepth = 2)
        {
            try
            {
                StackFrame stackFrame = new StackTrace().GetFrame(frameDepth);
                string methodName = stackFrame.GetMethod().Name;
                return $"{stackFrame.GetMethod().ReflectedType.Name}.{methodName}";
            }
            catch
            {
                return null;
            }
        }
    }
}
