using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratavo.Common.Extensions
{
    /// <summary>An exception together with the exceptions inside it (inner and aggregated ones).</summary>
    public static class ExceptionExtensions
    {
        /// <summary>Type, message and stack trace of the exception and of every exception inside it.</summary>
        public static string CompleteDetails(this Exception ex) => ex.ToString();

        /// <summary>The types of the exception and of every exception inside it, outermost first.</summary>
        public static List<Type> GetAllTypes(this Exception ex) => ex.GetAll().Select(e => e.GetType()).ToList();

        /// <summary>The stack traces of the exception and of every exception inside it that has one.</summary>
        public static IEnumerable<string> GetAllStackTraces(this Exception ex) => ex.GetAll().Select(e => e.StackTrace).Where(s => s != null);

        private static IEnumerable<Exception> GetAll(this Exception ex)
        {
            yield return ex;
            var inner = ex is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { ex.InnerException };
            foreach (var e in inner.Where(e => e != null).SelectMany(GetAll))
                yield return e;
        }
    }
}
