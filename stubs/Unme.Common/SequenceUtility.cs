// Stand-in for Unme.Common, which no package registry here serves: only the member that the
// gateway calls.
namespace Unme.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// Helpers on sequences.
    /// </summary>
    public static class SequenceUtility
    {
        /// <summary>
        /// Joins the text of each item, with the separator between two items.
        /// </summary>
        /// <param name="source">The items.</param>
        /// <param name="separator">The text put between two items.</param>
        /// <returns>The joined text.</returns>
        public static string Join<T>(this IEnumerable<T> source, string separator)
        {
            return string.Join(separator, source);
        }
    }
}
