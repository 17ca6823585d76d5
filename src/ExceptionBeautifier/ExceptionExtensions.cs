namespace SqlPulse.ExceptionBeautifier
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal static class ExceptionExtensions
    {
        /// <summary>
        /// The exception followed by its chain of inner exceptions, outermost first.
        /// </summary>
        public static IEnumerable<Exception> AsEnumerable(this Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                yield return current;
            }
        }

        /// <summary>
        /// Name and value of each public property the exception's type adds to System.Exception's
        /// own, for example ArgumentException.ParamName.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> GetCustomProperties(this Exception exception)
        {
            var baseNames = new HashSet<string>(typeof(Exception).GetProperties().Select(p => p.Name));
            return exception.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => !baseNames.Contains(p.Name) && p.GetIndexParameters().Length == 0)
                .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(exception)))
                .ToList();
        }
    }
}
