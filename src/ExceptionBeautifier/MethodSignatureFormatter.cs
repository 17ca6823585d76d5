namespace SqlPulse.ExceptionBeautifier
{
    using System.Linq;
    using System.Reflection;

    internal static class MethodSignatureFormatter
    {
        /// <summary>
        /// Declaring type, method name and parameters, for example
        /// "SqlPulse.Services.LruCache`2.GetOrAdd(TKey key, Func`2 factory)". A frame may have no
        /// method, which gives "(unknown method)".
        /// </summary>
        public static string Format(MethodBase method)
        {
            if (method == null)
            {
                return "(unknown method)";
            }

            string parameters = string.Join(", ",
                method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
            string typeName = method.DeclaringType?.FullName ?? "(global)";
            return typeName + "." + method.Name + "(" + parameters + ")";
        }
    }
}
