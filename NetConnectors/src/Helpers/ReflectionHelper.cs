/*
 * Names a method on the stack as Type.Method. Depth 0 is GetFullMethodName itself, so the default
 * of 1 names its caller, for example Worker.Run.
 */
using System.Diagnostics;

namespace NetConnectors.Helpers
{
    public static class ReflectionHelper
    {
        public static string GetFullMethodName(int depth = 1)
        {
            var frame = new StackTrace().GetFrame(depth);

            var methodName = frame.GetMethod().Name;
            return $"{frame.GetMethod().ReflectedType.Name}.{methodName}";
        }
    }
}
