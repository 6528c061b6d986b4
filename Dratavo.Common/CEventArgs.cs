using System;

namespace Dratavo.Common
{
    /// <summary>Event data of one value.</summary>
    public class CEventArgs<T> : EventArgs<T>
    {
        public CEventArgs(T value)
            : base(value)
        {
        }
    }

    /// <summary>Event data of two values; the first is also its Value.</summary>
    public class CEventArgs<T1, T2> : CEventArgs<T1>
    {
        public CEventArgs(T1 value1, T2 value2)
            : base(value1)
        {
            Value2 = value2;
        }

        public T1 Value1 => Value;
        public T2 Value2 { get; }
    }
}
