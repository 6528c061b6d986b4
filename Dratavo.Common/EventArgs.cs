using System;

namespace Dratavo.Common
{
    /// <summary>Event data of one value.</summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
