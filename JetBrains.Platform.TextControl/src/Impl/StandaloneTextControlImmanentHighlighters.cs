/*
 * Shell component that registers two highlighter attribute names with the registry for the given
 * lifetime: the selection name with a white and a blue color, and the caret-row name with a
 * background color. Other code uses the public keys and names, as the caret model does for its
 * caret-row highlighter.
 */
using System.Drawing;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;

namespace JetBrains.TextControl.impl
{
    [ShellComponent]
    public class StandaloneTextControlImmanentHighlighters
    {
        public readonly Key SelectionHighlighterAttributeKey = new Key("SELECTION");
        public readonly string SelectionHighlighterAttributeKeyName = "SELECTION";

        public readonly Key CaretRowHighlighterAttributeKey = new Key("CARET_ROW");
        public readonly string CaretRowHighlighterAttributeKeyName = "CARET_ROW";


        /// <summary>
        /// Registration is by name string and lasts for the given lifetime; the Key fields are not
        /// passed to the registry here.
        /// </summary>
        public StandaloneTextControlImmanentHighlighters(Lifetime lifetime, IHighlightingAttributeRegistry highlightingAttributeRegistry)
        {
            highlightingAttributeRegistry.RegisterKey(lifetime, SelectionHighlighterAttributeKeyName,
                new HighlighterAttributes(Color.White, Color.FromArgb(255, 82, 109, 165)));
            highlightingAttributeRegistry.RegisterKey(lifetime, CaretRowHighlighterAttributeKeyName,
                HighlighterAttributes.FromBackgroundColor(Color.FromArgb(255, 255, 255, 125)));
        }
    }
}
