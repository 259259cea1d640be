/*
 * Turns a description string with a small set of HTML-like tags into a WPF Span. The tags b, pre
 * and a href become Bold, a monospace Span and Hyperlink, and any other markup is shown as literal
 * text. Links open in the default handler only for absolute http or https URIs. If the generated
 * XAML fails to parse, the error is logged and the description is shown as plain escaped text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Navigation;
using JetBrains.Util;

namespace JetBrains.UI.Utils {
    public static class FlowDocumentUtil {
        public static Span ConvertDescriptionToSpan(string description) {
            string xaml = null;
            try {
                xaml = @"<Span xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">" +
                       ConvertHtmlTagsToXamlTags(description) + "</Span>";
                var span = (Span) XamlReader.Parse(xaml);
                span.AddHandler(Hyperlink.RequestNavigateEvent,
                                new RequestNavigateEventHandler(
                                  (sender, e) => {
                                    if (e.Uri.IsAbsoluteUri && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
                                      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
                                    // Every navigation is marked handled, so links with any other
                                    // scheme do nothing.
                                    e.Handled = true;
                                  })
                  );
                return span;
            } catch(Exception e) {
                // xaml is still null here if the tag conversion itself threw. A bare ampersand in
                // the description, for example, produces invalid XAML and lands here, where
                // ampersands and opening angle brackets are escaped and no tags are interpreted.
                Logger.LogException("Can't parse XAML:\n" + xaml, e);
                return (Span)
                       XamlReader.Parse(@"<Span xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">" +
                                        description.Replace("&", "&amp;").Replace("<", "&lt;") + "</Span>");
            }
        }

        private static string ConvertHtmlTagsToXamlTags(string html) {
            // Escaping every angle bracket first makes unknown tags inert. For example, "<b>x</b>
            // <i>y</i>" ends up as "<Bold>x</Bold> &lt;i&gt;y&lt;/i&gt;".
            var result = html.Replace("<", "&lt;").Replace(">", "&gt;");
            var map = new System.Collections.Generic.Dictionary<string, string> {
                {"&lt;b&gt;", "<Bold>"},
                {"&lt;/b&gt;", "</Bold>"},
                {
                    "&lt;pre&gt;",
                    "<Span FontFamily=\"Global Monospace\" xml:space=\"preserve\">"
                },
                {"&lt;/pre&gt;", "</Span>"}
            };
            result = map.Aggregate(result, (current, pair) => System.Text.RegularExpressions.Regex.Replace(current, pair.Key, pair.Value));
            // The lazy groups stop at the first closing quote and the first closing anchor, so
            // several links in one string stay separate. The {} prefix stops XAML from reading a
            // URI that begins with a brace as a markup extension, and embedded double quotes
            // become &quot;.
            result = System.Text.RegularExpressions.Regex.Replace(result,
                "&lt;a href=['\"](.*?)['\"]&gt;(.*?)&lt;/a&gt;",
                m => "<Hyperlink NavigateUri=\"{}" + m.Groups[1].Value.Replace("\"", "&quot;") + "\">" + m.Groups[2].Value + "</Hyperlink>");
            return result;
        }
    }
}
