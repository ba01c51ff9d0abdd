// Stand-in for the maker's shared library (MelsaRa.Shared.Lib.UI): window, cursor and text helpers.
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Support
{
    /// <summary>Shows the wait cursor until disposed.</summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor PreviousCursor;

        public WaitCursor()
        {
            PreviousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = PreviousCursor;
        }
    }

    public static class WindowEx
    {
        /// <summary>Centers the window on its owner, or on the screen when it has none.</summary>
        public static void CenterWindow(this Window window)
        {
            window.WindowStartupLocation = window.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// Renders the markup the program produces as inlines: &lt;hl&gt; highlights, &lt;sb&gt; is semi-bold.
    /// </summary>
    public static class TextBlockHelper
    {
        /// <summary>Markup shown through SetFormattedText, for bindings.</summary>
        public static readonly DependencyProperty MarkupProperty = DependencyProperty.RegisterAttached(
            "Markup", typeof(string), typeof(TextBlockHelper),
            new PropertyMetadata(null, (d, e) => SetFormattedText((TextBlock)d, (string)e.NewValue)));

        public static string GetMarkup(DependencyObject element)
        {
            return (string)element.GetValue(MarkupProperty);
        }

        public static void SetMarkup(DependencyObject element, string value)
        {
            element.SetValue(MarkupProperty, value);
        }

        public static void SetFormattedText(TextBlock textBlock, string text)
        {
            textBlock.Inlines.Clear();
            bool highlight = false, semiBold = false;
            foreach (string part in Regex.Split(text ?? string.Empty, "(</?hl>|</?sb>)"))
            {
                switch (part)
                {
                    case "<hl>": highlight = true; break;
                    case "</hl>": highlight = false; break;
                    case "<sb>": semiBold = true; break;
                    case "</sb>": semiBold = false; break;
                    case "": break;
                    default:
                        Run run = new Run(part);
                        if (highlight) run.Background = Brushes.Yellow;
                        if (semiBold) run.FontWeight = FontWeights.SemiBold;
                        textBlock.Inlines.Add(run);
                        break;
                }
            }
        }
    }
}
