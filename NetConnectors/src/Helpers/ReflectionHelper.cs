using System.Diagnostics;

namespace NetConnectors.Helpers
{
    public static class ReflectionHelper
    {
        /// <summary>
        /// Depth 1 is the method that called this one; each extra level goes one caller further up
        /// the stack.
        /// </summary>
        public static string GetFullMethodName(int depth = 1)
        {
            var method = new StackTrace().GetFrame(depth);

            var methodName = method.GetMethod().Name;
            return $"{method.GetMethod().ReflectedType.Name}.{methodName}";
        }
    }
}
