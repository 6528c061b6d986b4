/*
 * The pieces of a chat message the client turns into controls of the UI's own kind (TControl):
 * the UI registers, once, how a processor's control is made, and the message parser asks for one
 * per piece. A processor with no control registered gives none, and the piece stays text.
 */
using System;

namespace Dratavo.Radium.Chat
{
    /// <summary>Where a chat message is shown.</summary>
    public interface IChatMessageContainer
    {
        /// <summary>Content loaded later, such as the images links point at, is shown too.</summary>
        bool DisplayDeferredContent { get; }
    }
}

namespace Dratavo.Radium.Chat.Processors
{
    public abstract class BaseChatProcessor<TProcessor, TControl>
        where TProcessor : BaseChatProcessor<TProcessor, TControl>
        where TControl : class
    {
        private static Func<string, TControl> _createControl;

        public static void RegisterControl(Func<string, TControl> createControl)
        {
            _createControl = createControl;
        }

        /// <summary>The control for the piece's text, or null.</summary>
        public static TControl CreateControl(string text) => _createControl?.Invoke(text);
    }

    /// <summary>Web addresses in a message, as links.</summary>
    public abstract class BaseHyperlinkProcessor<TControl> : BaseChatProcessor<BaseHyperlinkProcessor<TControl>, TControl>
        where TControl : class
    {
    }
}
