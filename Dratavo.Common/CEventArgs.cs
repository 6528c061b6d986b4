using System;

namespace Dratavo.Common
{
    /// <summary>Event data of two values.</summary>
    public class CEventArgs<T1, T2> : EventArgs
    {
        public CEventArgs(T1 value1, T2 value2)
        {
            Value1 = value1;
            Value2 = value2;
        }

        public T1 Value1 { get; }
        public T2 Value2 { get; }
    }
}
