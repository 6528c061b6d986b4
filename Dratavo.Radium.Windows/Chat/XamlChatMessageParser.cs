/*
 * Turns a chat message into inline content for a text control. A message is text with a few
 * markup elements: <Hyperlink>address</Hyperlink>, <LineBreak/> and <Divider/>; any other element
 * shows as its text. SanitizeString escapes markup characters in what users typed, so that only
 * the markup the client adds afterwards is read. Links are made by the hyperlink processor the UI
 * registered (as text when none is); when the container displays deferred content, a link to an
 * image is followed by the image, loaded in the background.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Dratavo.Radium.Chat.Processors;

namespace Dratavo.Radium.Chat.Parsing
{
    public class XamlChatMessageParser
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif" };

        public static XamlChatMessageParser Instance { get; } = new XamlChatMessageParser();

        /// <summary>The message with its markup characters escaped, unless allowMarkup keeps its markup.</summary>
        public string SanitizeString(string message, bool allowMarkup, IChatMessageContainer container)
        {
            return allowMarkup ? message : SecurityElement.Escape(message);
        }

        /// <summary>The message as one span; a message that is not well-formed markup shows as plain text.</summary>
        public Inline Traverse(string message, IChatMessageContainer container)
        {
            var span = new Span();
            XElement root;
            try
            {
                root = XElement.Parse("<Message>" + message + "</Message>", LoadOptions.PreserveWhitespace);
            }
            catch (XmlException)
            {
                span.Inlines.Add(new Run(message));
                return span;
            }

            foreach (var node in root.Nodes())
            {
                var element = node as XElement;
                if (element == null)
                {
                    span.Inlines.Add(new Run((node as XText)?.Value));
                }
                else if (element.Name == "Hyperlink")
                {
                    AddLink(span, element.Value, container);
                }
                else if (element.Name == "LineBreak")
                {
                    span.Inlines.Add(new LineBreak());
                }
                else if (element.Name == "Divider")
                {
                    span.Inlines.Add(new LineBreak());
                    span.Inlines.Add(new Run(new string('\u2500', 24)));
                    span.Inlines.Add(new LineBreak());
                }
                else
                {
                    span.Inlines.Add(new Run(element.Value));
                }
            }
            return span;
        }

        private static void AddLink(Span span, string address, IChatMessageContainer container)
        {
            span.Inlines.Add((Inline)BaseChatProcessor<BaseHyperlinkProcessor<Hyperlink>, Hyperlink>.CreateControl(address) ?? new Run(address));

            if (container.DisplayDeferredContent
                && Uri.TryCreate(address, UriKind.Absolute, out var uri)
                && ImageExtensions.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()))
            {
                span.Inlines.Add(new LineBreak());
                span.Inlines.Add(new InlineUIContainer(new Image { Source = new BitmapImage(uri), MaxHeight = 150 }));
            }
        }
    }
}
