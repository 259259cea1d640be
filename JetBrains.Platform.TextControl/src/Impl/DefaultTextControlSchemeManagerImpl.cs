/*
 * Shell-wide default scheme manager that stores a current scheme and hands out copies of it with
 * the font set to the default code font. It also returns fixed colors for the editor background,
 * foreground and code element kinds. None of the colors read the stored scheme or the theme
 * manager passed to the base.
 */
using System.Drawing;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;

namespace JetBrains.TextControl.Impl
{
    [ShellComponent]
    public class DefaultTextControlSchemeManagerImpl : DefaultTextControlSchemeManager
    {
        private TextControlScheme myCurrentScheme;
        private readonly FontsManager myFontsManager;

        public DefaultTextControlSchemeManagerImpl(Lifetime lifetime, FontsManager fontsman,
            IColorThemeManager themeManager)
            : base(lifetime, themeManager)
        {
            // Until SetScheme is called, GetScheme builds on the simple text control scheme.
            myCurrentScheme = TextControlScheme.SIMPLE_TEXT_CONTROL;
            myFontsManager = fontsman;
        }

        public override TextControlScheme GetScheme()
        {
            // The font is written into a copy, not into myCurrentScheme, so on every call the
            // current DefaultCodeFont value overrides whatever font the scheme passed to SetScheme
            // carried.
            TextControlScheme scheme = myCurrentScheme.Copy();
            TextAttributes attributes = scheme.Attributes;
            attributes.FontAttributes = new FontAttributes((Font)myFontsManager.DefaultCodeFont.Value);
            // The modified attributes are assigned back to the scheme; changing the local alone is
            // not what GetScheme returns.
            scheme.Attributes = attributes;

            return scheme;
        }

        public override void SetScheme(TextControlScheme scheme)
        {
            // Stores a copy; GetScheme copies it again before changing the font.
            myCurrentScheme = scheme.Copy();
        }

        /// <summary>
        /// Fixed white, while CodeEditorBackground follows the system window color.
        /// </summary>
        public override Color ReadonlyBackground
        {
            get { return Color.White; }
        }

        public override Color CodeEditorBackground
        {
            get { return SystemColors.Window; }
        }

        public override Color CodeEditorForeground
        {
            get { return SystemColors.ControlText; }
        }

        public override Color CommentColor
        {
            get { return Color.Green; }
        }

        public override Color PreprocessorKeywordColor
        {
            get { return Color.Blue; }
        }

        public override Color KeywordColor
        {
            get { return Color.Blue; }
        }

        public override Color StringColor
        {
            get { return Color.Maroon; }
        }

        public override Color MethodColor
        {
            get { return Color.Green; }
        }

        public override Color ParameterColor
        {
            get { return SystemColors.ControlText; }
        }

        public override Color TypeColor
        {
            get { return Color.Blue; }
        }
    }
}
