using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Determines whether a sequence is null or empty. 
        /// </summary>
        /// <typeparam name="T">The type of the elements of source.</typeparam>
        /// <param name="collection">The collection to check</param>
        /// <returns><c>true</c> if the sequence is null or empty; otherwise, <c>false</c>.</returns>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection)
        {
            // Takes IList rather than IEnumerable so emptiness is read from Count without
            // enumerating; NotNullWhen(false) lets callers skip a null check after a false result.
            return null == collection || collection.Count == 0;
        }

    }
}
