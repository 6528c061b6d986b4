/*
 * Renders a chat message string as rich inline content and keeps a highlighted selection over it.
 * Setting DataString runs PropertyChangedCallback, which can sanitize the text and wrap web
 * addresses in Hyperlink tags. It then hands the result to XamlChatMessageParser and frames it
 * with zero-width Runs. SelectionStart, SelectionEnd and IsSelectingWords each feed
 * UpdateSelection, which restores the saved pointers against the content, snaps to whole words if
 * asked and assigns Selection. The Selection setter paints the range with the translucent brush
 * kept in _selectionBrush and raises SelectionChanged, and Copy sends the selected text to the
 * clipboard.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using Dratavo.Radium.Chat;
using Dratavo.Radium.Chat.Parsing;
using Dratavo.Radium.Chat.Processors;
using Dratavo.Radium.Utilities;
using Dratavo.Logging;

namespace Dratavo.Radium.Windows.Controls
{
    /// <summary>
    /// Also implements IChatMessageContainer, and the control passes itself as the container
    /// argument to SanitizeString and Traverse.
    /// </summary>
    public class TextBlockEx : System.Windows.Controls.TextBlock, IChatMessageContainer
    {
        public static readonly DependencyProperty SanitizeProperty =
            DependencyProperty.Register("Sanitize", typeof(bool), typeof(TextBlockEx), new PropertyMetadata(true));

        public static readonly DependencyProperty UseLegacyProperty =
            DependencyProperty.Register("UseLegacy", typeof(bool), typeof(TextBlockEx), new PropertyMetadata(true));

        /// <summary>
        /// The default is an empty string, so the change callback does nothing until real text is
        /// assigned. Every later change reparses the whole message.
        /// </summary>
        public static readonly DependencyProperty DataStringProperty =
            DependencyProperty.Register("DataString", typeof(string), typeof(TextBlockEx), new FrameworkPropertyMetadata("", PropertyChangedCallback));

        public static readonly DependencyProperty DisplayDeferredContentProperty =
            DependencyProperty.Register("DisplayDeferredContent", typeof(bool), typeof(TextBlockEx), new PropertyMetadata(false));

        public bool Sanitize
        {
            get { return (bool)GetValue(SanitizeProperty); }
            set { SetValue(SanitizeProperty, value); }
        }

        public bool UseLegacy
        {
            get { return (bool)GetValue(UseLegacyProperty); }
            set { SetValue(UseLegacyProperty, value); }
        }

        public string DataString
        {
            get { return (string)GetValue(DataStringProperty); }
            set { SetValue(DataStringProperty, value); }
        }

        public bool DisplayDeferredContent
        {
            get { return (bool)GetValue(DisplayDeferredContentProperty); }
            set { SetValue(DisplayDeferredContentProperty, value); }
        }
        
        /// <summary>
        /// Rebuilds Inlines from the new DataString value. Null or empty text leaves the current
        /// inlines untouched. Any exception is logged rather than propagated to whoever set the
        /// property.
        /// </summary>
        private static void PropertyChangedCallback( DependencyObject sender, DependencyPropertyChangedEventArgs e )
        {
            TextBlockEx textEx = sender as TextBlockEx;
            try
            {
                if(textEx == null || String.IsNullOrEmpty(textEx.DataString))
                {
                    return;
                }

                if ( textEx.DataString == String.Empty )
                {
                    return;
                }

                // Reads the text from the change arguments, which hold the same value DataString
                // now returns.
                string message = e.NewValue as string;
                if(textEx.UseLegacy)
                {
                    // The message is cleaned first and only then has its addresses wrapped, so the
                    // Hyperlink tags added by ProcessUrl never pass through SanitizeString. The
                    // divider marker then becomes a Divider element.
                    if (textEx.Sanitize)
                    {
                        message = XamlChatMessageParser.Instance.SanitizeString(message, false, textEx);
                        message = TextBlockEx.ProcessUrl(message);
                        message = message.Replace("|----|", "<Divider/>");
                    }
                    else
                    {
                        // The pattern is the escaped four-character text \r\n, not a real carriage
                        // return and newline.
                        message = message.Replace("\\r\\n", "<LineBreak/>");
                    }
                }

                // Clearing first makes each new DataString replace the previous message. If
                // Traverse throws, the catch leaves only the leading zero-width Run in place.
                textEx.Inlines.Clear();
                //First, insert a Run with zero-width space to suppress an issue where the starting element highlighte, but would lose it.
                textEx.Inlines.Add(new Run("\u200B"));
                textEx.Inlines.Add(XamlChatMessageParser.Instance.Traverse(message, textEx));
                //Second, insert a Run with zero-width space to suppress an issue where the ending element highlighte, but would lose it.
                textEx.Inlines.Add(new Run("\u200B"));
                
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Unable to parse rich message.");
            }
        }
        
        /// <summary>
        /// Wraps every address that UrlRegex matches in Hyperlink tags. The first capture group
        /// keeps the matched text as the tag content.
        /// </summary>
        private static string ProcessUrl( string data )
        {
            return UrlRegex.Replace(data, "<Hyperlink>$1</Hyperlink>");
        }

        private static readonly System.Text.RegularExpressions.Regex UrlRegex = new System.Text.RegularExpressions.Regex(@"((www\.|(http|https|dratavo)+\:\/\/)[\w\-_]+(?:\.[\w\-_]+)+(?:[\w\-\.,@?^=%&;:/~\+#'!]*[\w\-\@?^=%&;/~\+#']))", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Gets the range for the contents of this element.
        /// </summary>
        /// <returns>A <see cref="TextRange"/>.</returns>
        public TextRange GetContentRange() {
            return new TextRange(this.ContentStart, this.ContentEnd);
        }

        #region public SavedTextPointer SelectionStart
        /// <summary>
        /// Saved position of one end of the selection. When both ends are null the selection is
        /// cleared, and a null on one end alone means that edge of the content.
        /// </summary>
        public SavedTextPointer SelectionStart {
            get { return (SavedTextPointer)this.GetValue(SelectionStartProperty); }
            set { this.SetValue(SelectionStartProperty, value); }
        }

        public static readonly DependencyProperty SelectionStartProperty = DependencyProperty.Register(
            "SelectionStart",
            typeof(SavedTextPointer),
            typeof(TextBlockEx), new FrameworkPropertyMetadata(null, SelectionChangedCallback)
        );
        #endregion

        #region public SavedTextPointer SelectionEnd
        public SavedTextPointer SelectionEnd {
            get { return (SavedTextPointer)this.GetValue(SelectionEndProperty); }
            set { this.SetValue(SelectionEndProperty, value); }
        }

        public static readonly DependencyProperty SelectionEndProperty = DependencyProperty.Register(
            "SelectionEnd", 
            typeof(SavedTextPointer), 
            typeof(TextBlockEx), new FrameworkPropertyMetadata(null, SelectionChangedCallback)
        );
        #endregion

        #region public bool IsSelectingWords
        /// <summary>
        /// When true and the two ends differ, UpdateSelection widens the selection outward to whole
        /// words.
        /// </summary>
        public bool IsSelectingWords {
            get { return (bool)this.GetValue(IsSelectingWordsProperty); }
            set { this.SetValue(IsSelectingWordsProperty, value); }
        }

        public static readonly DependencyProperty IsSelectingWordsProperty = DependencyProperty.Register(
            "IsSelectingWords",
            typeof(bool),
            typeof(TextBlockEx), new FrameworkPropertyMetadata(false, SelectionChangedCallback)
        );
        #endregion

        /// <summary>
        /// Shared change handler for the selection properties. It recomputes
        /// Selection from scratch and logs any exception instead of throwing.
        /// </summary>
        private static void SelectionChangedCallback(object sender, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = sender as TextBlockEx;
            try {
                if(ctrl == null) {
                    return;
                }

                ctrl.UpdateSelection();
            } catch(Exception ex) {
                Logger.Error(ex, null);
            }
        }

        private void UpdateSelection()
        {
            if(SelectionStart == null && SelectionEnd == null)
            {
                Selection = null;
                return;
            }

            var range = GetContentRange();
            // Restore turns the saved pointers into TextPointers within the current content range.
            // A missing end falls back to SavedTextPointer.Start or End.
            var start = (SelectionStart ?? SavedTextPointer.Start).Restore(range);
            var end = (SelectionEnd ?? SavedTextPointer.End).Restore(range);

            // Start moves backward and end moves forward, so a drag from the middle of one word to
            // the middle of another covers both words in full.
            if (IsSelectingWords && start.CompareTo(end) != 0)
            {
                start = start.GetNextWordBoundary(LogicalDirection.Backward);
                end = end.GetNextWordBoundary(LogicalDirection.Forward);
            }

            Selection = new TextRange(start, end);
        }

        #region public TextRange Selection
        /// <summary>
        /// Setting a range equal to the current one, even with its ends swapped, does nothing and
        /// raises no event.
        /// </summary>
        public TextRange Selection
        {
            get { return _selection; }
            set
            {
                if (SelectionEqual(value, _selection)) {
                    return;
                }

                // The old highlight is removed by clearing Background over the whole content
                // rather than just the old range, so no painted fragment survives when the range
                // changes shape.
                if (_selection != null)
                {
                    var range = new TextRange(this.ContentStart, this.ContentEnd);
                    range.ApplyPropertyValue(TextElement.BackgroundProperty, null);
                }

                _selection = value;

                if (_selection != null)
                {
                    // The stored range is rebuilt from clamped ends, so it is a new object that
                    // never reaches into the zero-width Runs at either edge.
                    _selection = new TextRange(Clamp(_selection.Start), Clamp(_selection.End));
                    _selection.ApplyPropertyValue(TextElement.BackgroundProperty, _selectionBrush);
                }

                // Raised for every real change, including clearing to null.
                this.OnSelectionChanged(new RoutedEventArgs());
            }
        }

        private TextRange _selection;

        /// <summary>
        /// Two ranges are equal when both are the same reference or null, or when their ends match
        /// in either order. A range from A to B therefore equals one from B to A.
        /// </summary>
        private static bool SelectionEqual(TextRange a, TextRange b) {
            return a == b || (a != null && b != null && (
                (a.Start.CompareTo(b.Start) == 0 && a.End.CompareTo(b.End) == 0) ||
                (a.Start.CompareTo(b.End) == 0 && a.End.CompareTo(b.Start) == 0)
            ));
        }
        #endregion

        #region public Brush SelectionBrush
        public Brush SelectionBrush {
            get { return (Brush)this.GetValue(SelectionBrushProperty); }
            set { this.SetValue(SelectionBrushProperty, value); }
        }

        /// <summary>
        /// The brush is cloned because the default one is frozen and its Opacity cannot be set, and
        /// the clone also leaves the caller's brush unchanged. The current highlight is repainted
        /// straight away.
        /// </summary>
        private static void SelectionBrushChangedCallback(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBlockEx textBlockEx = sender as TextBlockEx;
            if (textBlockEx == null)
            {
                return;
            }

            textBlockEx._selectionBrush = textBlockEx.SelectionBrush.Clone();
            textBlockEx._selectionBrush.Opacity = textBlockEx.SelectionOpacity;
            if(textBlockEx._selection != null)
            {
                textBlockEx._selection.ApplyPropertyValue(TextElement.BackgroundProperty, textBlockEx._selectionBrush);
            }
        }

        public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(
            "SelectionBrush",
            typeof(Brush),
            typeof(TextBlockEx), new FrameworkPropertyMetadata(GetDefaultSelectionBrush(), SelectionBrushChangedCallback)
        );

        /// <summary>
        /// Filled only by SelectionBrushChangedCallback, which the constructor runs once for the
        /// default brush. This is the brush actually painted, and it carries SelectionOpacity.
        /// </summary>
        private Brush _selectionBrush;

        public TextBlockEx()
        {
            SelectionBrushChangedCallback(this, new DependencyPropertyChangedEventArgs());
        }

        /// <summary>
        /// Frozen so the single instance stored as the property default can be shared by every
        /// control.
        /// </summary>
        private static Brush GetDefaultSelectionBrush()
        {
            var brush = new SolidColorBrush(SystemColors.HighlightColor);
            brush.Freeze();
            return brush;
        }
        #endregion

        #region public double SelectionOpacity
        public double SelectionOpacity {
            get { return (double)this.GetValue(SelectionOpacityProperty); }
            set { this.SetValue(SelectionOpacityProperty, value); }
        }

        /// <summary>
        /// The default is 0.4, which becomes the Opacity of the cloned selection brush. A change
        /// rebuilds that brush.
        /// </summary>
        public static readonly DependencyProperty SelectionOpacityProperty = DependencyProperty.Register(
            "SelectionOpacity",
            typeof(double),
            typeof(TextBlockEx), new FrameworkPropertyMetadata(0.4,SelectionBrushChangedCallback)
        );
        #endregion

        /// <summary>
        /// Registers with BaseChatProcessor the factory that turns a matched address into a
        /// Hyperlink. The factory returns null when the text cannot form a Uri, and a click opens
        /// the link's original string through LinkUtility.
        /// </summary>
        static TextBlockEx() {
            BaseChatProcessor<BaseHyperlinkProcessor<Hyperlink>, Hyperlink>.RegisterControl((message) =>
            {
                var link = new Hyperlink(new Run(message));
                Uri uri;
                if(!Uri.TryCreate(message, UriKind.RelativeOrAbsolute, out uri))
                {
                    return null;
                }

                link.NavigateUri = uri;
                link.Click += delegate
                {
                    if(link.NavigateUri != null)
                    {
                        LinkUtility.LaunchWebsite(link.NavigateUri.OriginalString);
                    }
                };

                return link;
            });
        }

        public event RoutedEventHandler SelectionChanged;

        protected void OnSelectionChanged(RoutedEventArgs e) {
            var handler = SelectionChanged;
            if(handler != null) {
                handler(this, e);
            }
        }

        /// <summary>
        /// Returns false when nothing is selected. Otherwise it returns whatever
        /// ClipboardUtility.Copy reports for the plain text of the range.
        /// </summary>
        public bool Copy() {
            var sel = Selection;
            if(sel == null) {
                return false;
            }

            return ClipboardUtility.Copy(sel.Text);
        }

        /// <summary>
        /// Mimic insertion position behavior and clamp the pointer between the content start and end positions.
        /// </summary>
        private TextPointer Clamp(TextPointer p) {
            // Stepping one insertion position inward from each edge skips the zero-width Runs
            // added at the start and end of the content. For content of zero-width space, hello,
            // zero-width space, a pointer at ContentStart ends up just before h.
            TextPointer min = this.ContentStart.GetInsertionPosition(LogicalDirection.Forward).GetNextInsertionPosition(LogicalDirection.Forward);
            TextPointer max = this.ContentEnd.GetInsertionPosition(LogicalDirection.Backward).GetNextInsertionPosition(LogicalDirection.Backward);
            if(p.CompareTo(min) < 0) {
                p = min;
            }
            if(p.CompareTo(max) > 0) {
                p = max;
            }
            return p;
        }
    }
}
