using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratavo.Common.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>Each item mapped; a null source gives an empty array.</summary>
        public static TOut[] Convert<TIn, TOut>(this IEnumerable<TIn> source, Func<TIn, TOut> convert)
        {
            return source?.Select(convert).ToArray() ?? new TOut[0];
        }
    }
}
