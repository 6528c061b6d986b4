using System;
using System.Threading;

namespace Dratavo.Common.Base
{
    /// <summary>One shared instance of T, made on first use.</summary>
    public abstract class BaseSingleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance => _instance.Value;
    }
}
