// Stand-in for the maker's OpCommon library: only the extension this project calls.
using System.Collections.Generic;
using System.Linq;

namespace OpCommon.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
