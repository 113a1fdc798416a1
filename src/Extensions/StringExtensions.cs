using System;
using System.Linq;

namespace SP.Fenvevan.Core.Extensions
{
    /// <summary>
    /// String helpers
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Turns backslashes into slashes, so local, configured and remote names compare in one form
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string NormalizeSlashes(this string value)
        {
            return value.Replace('\\', '/');
        }

        /// <summary>
        /// Whether the value contains any of the given strings
        /// </summary>
        /// <param name="value"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool ContainsAny(this string value, params string[] values)
        {
            return values.Any(v => value.Contains(v));
        }

        /// <summary>
        /// Whether the value ends with any of the given strings
        /// </summary>
        /// <param name="value"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool EndsWithAny(this string value, params string[] values)
        {
            return values.Any(v => value.EndsWith(v));
        }
    }
}
