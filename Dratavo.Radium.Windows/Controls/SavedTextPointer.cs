using System.Windows.Documents;

namespace Dratavo.Radium.Windows.Controls
{
    /// <summary>
    /// A place in a text control's content, kept as a count of symbols from the content's start (or
    /// end), so that it can be found again after the content is rebuilt.
    /// </summary>
    public class SavedTextPointer
    {
        public static readonly SavedTextPointer Start = new SavedTextPointer(0, false);
        public static readonly SavedTextPointer End = new SavedTextPointer(0, true);

        private readonly int _offset;
        private readonly bool _fromEnd;

        public SavedTextPointer(int offset)
            : this(offset, false)
        {
        }

        private SavedTextPointer(int offset, bool fromEnd)
        {
            _offset = offset;
            _fromEnd = fromEnd;
        }

        /// <summary>The place within range; a place beyond the range is its far edge.</summary>
        public TextPointer Restore(TextRange range)
        {
            var pointer = _fromEnd ? range.End.GetPositionAtOffset(-_offset) : range.Start.GetPositionAtOffset(_offset);
            return pointer ?? (_fromEnd ? range.Start : range.End);
        }
    }

    public static class TextPointerExtensions
    {
        /// <summary>
        /// The nearest place in direction where the word the position is in ends: the position
        /// itself when no letter or digit lies next to it that way.
        /// </summary>
        public static TextPointer GetNextWordBoundary(this TextPointer position, LogicalDirection direction)
        {
            var step = direction == LogicalDirection.Forward ? 1 : -1;
            while (true)
            {
                var text = position.GetTextInRun(direction);
                if (string.IsNullOrEmpty(text) || !char.IsLetterOrDigit(direction == LogicalDirection.Forward ? text[0] : text[text.Length - 1]))
                {
                    return position;
                }
                position = position.GetPositionAtOffset(step);
            }
        }
    }
}
