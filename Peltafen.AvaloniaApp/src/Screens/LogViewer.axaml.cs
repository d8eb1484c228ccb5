/*
 * Shows a log in an AvaloniaEdit editor bound to the LogDocument property, scrolls to the end
 * whenever the document's line count changes, and colors each rendered line through the nested
 * colorizer. The property-change handler moves the line-count subscription from the old document
 * to the new one, while the constructor registers the colorizer once on the editor's text view.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Peltafen.AvaloniaApp.Screens
{
    public partial class LogViewer : UserControl
    {
        public static readonly StyledProperty<TextDocument> LogDocumentProperty =
            AvaloniaProperty.Register<LogViewer, TextDocument>(nameof(LogDocument));

        public LogViewer()
        {
            InitializeComponent();
            LogViewerControl.TextArea.TextView.LineTransformers.Add(new LogColorizer());
        }

        public TextDocument LogDocument
        {
            get => GetValue(LogDocumentProperty);
            set => SetValue(LogDocumentProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            // Unhooks the replaced document first so its later line changes no longer scroll this
            // view.
            if (change.Property == LogDocumentProperty)
                if (change.OldValue is TextDocument oldValue)
                    oldValue.LineCountChanged -= TextDocumentOnLineCountChanged;

            base.OnPropertyChanged(change);
            // A null new value fails the pattern match, so clearing the property leaves no
            // subscription.
            if (change.Property == LogDocumentProperty)
                if (change.NewValue is TextDocument newValue)
                    newValue.LineCountChanged += TextDocumentOnLineCountChanged;
        }

        /// <summary>
        /// Scrolling to LineCount targets the last line, keeping newly appended entries in view.
        /// </summary>
        private void TextDocumentOnLineCountChanged(object? sender, EventArgs e) =>
            LogViewerControl.ScrollToLine(LogDocument.LineCount);

        public sealed class LogColorizer : DocumentColorizingTransformer
        {
            protected override void ColorizeLine(DocumentLine line)
            {
                var text = CurrentContext.Document.GetText(line.Offset, line.Length);
                // Only lines starting with "[" and containing a "]" are styled; for "[12:00 INF]
                // x", end is 10 and the gray part spans offsets 0 to 11, including the bracket.
                if (text.StartsWith("["))
                    if (text.IndexOf(']') is > 0 and var end)
                    {
                        ChangeLinePart(line.Offset, line.Offset + end + 1, part =>
                        {
                            part.TextRunProperties.SetForegroundBrush(Brushes.DarkGray);
                        });

                        // Each code is searched anywhere in the line, not only inside the
                        // brackets, and only its first occurrence is colored, after the gray step
                        // above.
                        foreach (var category in new[] { "VRB", "DBG", "INF", "WRN", "ERR", "FTL" })
                        {
                            var i = text.IndexOf(category, StringComparison.Ordinal);
                            if (i >= 0)
                            {
                                var brush = category switch
                                {
                                    "VRB" => Brushes.LightGray,
                                    "DBG" => Brushes.Silver,
                                    "INF" => Brushes.DarkGray,
                                    "WRN" => Brushes.Goldenrod,
                                    "ERR" => Brushes.OrangeRed,
                                    "FTL" => Brushes.Red,
                                    _ => Brushes.Black,
                                };

                                ChangeLinePart(line.Offset + i, line.Offset + i + category.Length, part =>
                                {
                                    part.TextRunProperties.SetForegroundBrush(brush);
                                    // Keeps the run's font family and style, changing only the
                                    // weight to bold and the stretch to normal.
                                    var defaultTypeface = part.TextRunProperties.Typeface;
                                    part.TextRunProperties.SetTypeface(new Typeface(
                                        defaultTypeface.FontFamily,
                                        defaultTypeface.Style,
                                        FontWeight.Bold,
                                        FontStretch.Normal));
                                });
                            }
                        }
                    }
            }
        }
    }
}
