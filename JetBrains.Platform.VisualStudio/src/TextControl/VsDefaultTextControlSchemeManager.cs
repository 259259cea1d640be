/*
 * Supplies editor colors and the text control scheme from the Fonts and Colors settings of the
 * host Text Editor. Each cached color getter calls SynchronizeColorsFromVsIfNeeded. That method
 * reads the colorable items through DTE once, stores them in fields, and rebuilds the scheme and
 * fires ColorsChanged only when a stored color differs. A flag marks the cache as current. The
 * Tools Options signal clears it and resyncs, and changes to the HighlightCurrentLine setting
 * rebuild the scheme. Method, parameter and type colors bypass the cache and are read on every
 * access.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.Impl;
using JetBrains.TextControl.Markup;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.Threading;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;
using JetBrains.Util.Reflection;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.Settings;
using JetBrains.VsIntegration.UI;
using Microsoft.VisualStudio.TextManager.Interop;
using Font = System.Drawing.Font;

namespace JetBrains.VsIntegration.TextControl
{
  [ShellComponent]
  public class VsDefaultTextControlSchemeManager : DefaultTextControlSchemeManagerImpl, IDisposable
  {
    // ReSharper disable InconsistentNaming
    private const string PlainTextDisplayItem = "Plain Text";
    private const string KeywordItem = "Keyword";
    private const string StringItem = "String";
    private const string CommentItem = "Comment";
    private const string CodeDefinitionWindowBackgroundItem = "Definition Window Background";

    public const string CurrentLineDisplayItem = "Current Line";
    private const string MethodIdentifierAttribute = "ReSharper Method Identifier";
    private const string TypeIdentifierAttribute = "ReSharper Type Identifier";
    private const string ParameterIdentifierAttribute = "ReSharper Parameter Identifier";

    // ReSharper restore InconsistentNaming

    private readonly ISettingsStore mySettingsStore;
    private readonly EnvDTE.DTE myDte;
    private TextControlScheme myScheme;
    private readonly IVsTextManager myVsTextManager;
    private readonly ImageAttributes myCurrentLineAttributes;

    /// <summary>
    /// Colors from the last sync. They start as default Color values, so the first sync normally
    /// counts as a change.
    /// </summary>
    private Color myPlainTextBackgroundColor;
    private Color myPlainTextForegroundColor;
    private Color myCurrentLineBackgroundColor;
    private Color myKeywordColor;
    private Color myCommentColor;
    private Color myStringColor;
    private Color myPreprocessorKeywordColor;
    private Color myDefinitionWindowBackgroundColor;

    /// <summary>
    /// Set by the explicit Dispose. After that, GetCurrentLineAttributes hands out a fresh
    /// ImageAttributes instead of the shared one.
    /// </summary>
    private bool myIsDisposed;
    /// <summary>
    /// True while the cached colors are current. Only OnAfterExecuteToolsOptions clears it.
    /// </summary>
    private bool mySynchronizedWithFontsAndColors;


    public VsDefaultTextControlSchemeManager(Lifetime lifetime, ISettingsStore settingsStore, FontsManager fontsman,
      EnvDTE.DTE dte, IVsTextManager vsTextManager, IThreading threading,
      IColorThemeManager themeManager, VsToolsOptionsMonitor vsToolsOptionsMonitor)
      : base(lifetime, fontsman, themeManager)
    {
      mySettingsStore = settingsStore;
      myDte = dte;

      myCurrentLineAttributes = new ImageAttributes();
      // The shared ImageAttributes is disposed with the lifetime. GetCurrentLineAttributes returns
      // this same instance, so callers must not dispose it.
      lifetime.AddDispose(myCurrentLineAttributes);

      myVsTextManager = vsTextManager;
      var boundSettingsStoreLive = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      boundSettingsStoreLive.GetValueProperty(lifetime, (TextControlSettings s) => s.HighlightCurrentLine).Change.Advise(
        lifetime, args =>
          {
            // Acknowledging notifications are ignored. Any other change rebuilds the scheme
            // through threading.ExecuteOrQueue on the same lifetime, and CreateScheme then reads
            // the new HighlightCurrentLine value.
            if (args.IsAcknowledging) return;
            threading.ExecuteOrQueue(lifetime, "SetScheme", () => SetScheme(CreateScheme()));
          });

      vsToolsOptionsMonitor.VsOptionsMightHaveChanged.Advise(lifetime, OnAfterExecuteToolsOptions);
      // FlowInto also forwards every signal into ColorsChanged, so subscribers hear about it even
      // when no cached color changed.
      vsToolsOptionsMonitor.VsOptionsMightHaveChanged.FlowInto(lifetime, ColorsChanged);
    }

    private void OnAfterExecuteToolsOptions()
    {
      // Clearing the flag forces the following sync to reread every item instead of returning
      // early.
      mySynchronizedWithFontsAndColors = false;
      SynchronizeColorsFromVsIfNeeded();
    }

    void IDisposable.Dispose()
    {
      myIsDisposed = true;
    }

    private TextControlScheme CreateScheme()
    {
      FontAttributes fontAttributes;
      // The font is disposed once its attributes are copied into FontAttributes, so the scheme
      // keeps no reference to it.
      using (Font font = VsFontsManager.GetVSEditorFont(myVsTextManager))
      {
        fontAttributes = new FontAttributes(font);
      }

      // Reading CodeEditorForeground and CodeEditorBackground triggers a sync unless one has
      // already completed.
      var mainAttributes = new TextAttributes(fontAttributes, CodeEditorForeground, CodeEditorBackground, Effect.EMPTY);
      return new TextControlScheme(mainAttributes, CodeEditorForeground, 4, false, false)
                {
        HighlightCurrentLine = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue((TextControlSettings s) => s.HighlightCurrentLine)
      };
    }

    internal void SynchronizeColorsFromVsIfNeeded()
    {
      // After a successful read, every later call returns here until the flag is cleared.
      if (mySynchronizedWithFontsAndColors)
        return;

      var fonts = myDte.Properties["FontsAndColors", "TextEditor"];
      var fontsAndColorsItemsProperty = fonts.TryGetProperty("FontsAndColorsItems");
      // Returns before setting the flag, so the next getter call tries the read again.
      if (fontsAndColorsItemsProperty == null)
        return;

      var fontsAndColorsItems = (EnvDTE.FontsAndColorsItems) fontsAndColorsItemsProperty.Object;
      EnvDTE.ColorableItems plainText = null;
      EnvDTE.ColorableItems currentLine = null;
      EnvDTE.ColorableItems colorableKeywordItem = null;
      EnvDTE.ColorableItems preprocessorKeywordItem = null;
      EnvDTE.ColorableItems colorableCommentItem = null;
      EnvDTE.ColorableItems colorableStringItem = null;
      EnvDTE.ColorableItems definitionWindow = null;

      try
      {
        // Lookups run in order. If one throws, it and all items after it stay null, and those
        // colors fall back to the defaults below.
        plainText = fontsAndColorsItems.Item(PlainTextDisplayItem);
        currentLine = fontsAndColorsItems.Item(CurrentLineDisplayItem);
        colorableKeywordItem = fontsAndColorsItems.Item(KeywordItem);
        preprocessorKeywordItem = fontsAndColorsItems.Item(KeywordItem);
        colorableCommentItem = fontsAndColorsItems.Item(CommentItem);
        colorableStringItem = fontsAndColorsItems.Item(StringItem);
        definitionWindow = fontsAndColorsItems.Item(CodeDefinitionWindowBackgroundItem);
      }
      catch (Exception ex)
      {
        Logger.DropException(ex);
      }

      // A missing plain text item falls back to the system window and control text colors.
      Color plainTextBackgroundColor = plainText == null ? SystemColors.Window : VsColorUtilities.GetColorFromColorableItem(plainText, VsColorTypeEnum.BACKGROUND);
      Color currentLineBackgroundColor = currentLine == null ? GetDefaultCurrentLineBackgoundColor() : VsColorUtilities.GetColorFromColorableItem(currentLine, VsColorTypeEnum.BACKGROUND);
      Color definitionWindowBackgroundColor = definitionWindow == null ? GetDefaultDefinitionWindowBackgroundColor() : VsColorUtilities.GetColorFromColorableItem(definitionWindow, VsColorTypeEnum.BACKGROUND);

      Color keywordColor = colorableKeywordItem == null ? GetDefaultKeywordColor() : VsColorUtilities.GetColorFromColorableItem(colorableKeywordItem, VsColorTypeEnum.FOREGROUND);
      Color commentColor = colorableCommentItem == null ? GetDefaultCommentColor() : VsColorUtilities.GetColorFromColorableItem(colorableCommentItem, VsColorTypeEnum.FOREGROUND);
      Color stringColor = colorableStringItem == null ? GetDefaultStringColor() : VsColorUtilities.GetColorFromColorableItem(colorableStringItem, VsColorTypeEnum.FOREGROUND);
      Color plainTextForegroundColor = plainText == null ? SystemColors.ControlText : VsColorUtilities.GetColorFromColorableItem(plainText, VsColorTypeEnum.FOREGROUND);
      Color preprocessorKeywordColor = preprocessorKeywordItem == null ? GetDefaultPreprocessorKeywordColor() : VsColorUtilities.GetColorFromColorableItem(preprocessorKeywordItem, VsColorTypeEnum.FOREGROUND);

      // The comparison runs before the fields are overwritten. If only the comment color differs,
      // for example, this is true and the scheme is rebuilt.
      bool textControlColorsChanged = plainTextBackgroundColor != myPlainTextBackgroundColor ||
                                      plainTextForegroundColor != myPlainTextForegroundColor ||
                                      currentLineBackgroundColor != myCurrentLineBackgroundColor ||
                                      keywordColor != myKeywordColor ||
                                      preprocessorKeywordColor != myPreprocessorKeywordColor ||
                                      commentColor != myCommentColor ||
                                      stringColor != myStringColor || 
                                      definitionWindowBackgroundColor != myDefinitionWindowBackgroundColor;

      myPlainTextBackgroundColor = plainTextBackgroundColor;
      myPlainTextForegroundColor = plainTextForegroundColor;
      myCurrentLineBackgroundColor = currentLineBackgroundColor;
      myKeywordColor = keywordColor;
      myPreprocessorKeywordColor = preprocessorKeywordColor;
      myCommentColor = commentColor;
      myStringColor = stringColor;
      myDefinitionWindowBackgroundColor = definitionWindowBackgroundColor;

      // The flag is set before CreateScheme runs. When CreateScheme reads CodeEditorForeground,
      // the nested sync call therefore returns at once instead of recursing.
      mySynchronizedWithFontsAndColors = true;

      if (textControlColorsChanged)
      {
        // The scheme is replaced before ColorsChanged fires, so listeners that call GetScheme
        // receive the rebuilt one.
        SetScheme(CreateScheme());
        ColorsChanged.Fire();
      }
    }

    private static Color GetDefaultDefinitionWindowBackgroundColor()
    { 
      return Color.FromArgb(0xEE, 0xEF, 0xE6);
    }

    private static Color GetDefaultPreprocessorKeywordColor()
    {
      return Color.Blue;
    }

    private static Color GetDefaultKeywordColor()
    {
      return Color.Blue;
    }

    private static Color GetDefaultStringColor()
    {
      return Color.Maroon;
    }

    private static Color GetDefaultCommentColor()
    {
      return Color.Green;
    }

    public ImageAttributes GetCurrentLineAttributes()
    {
      // After Dispose, returns a new, unmapped ImageAttributes that this class does not track.
      if (myIsDisposed)
        return new ImageAttributes();
      SynchronizeColorsFromVsIfNeeded();
      // Remaps every pixel equal to the plain text background to the current-line background when
      // an image is drawn with these attributes. The table is rebuilt on each call, so it reflects
      // the latest sync.
      myCurrentLineAttributes.SetRemapTable(new[]
                                              {
        new ColorMap
        {
          OldColor = myPlainTextBackgroundColor,
          NewColor = myCurrentLineBackgroundColor
        }
      });
      return myCurrentLineAttributes;
    }

    private static Color GetDefaultCurrentLineBackgoundColor()
    {
      return Color.FromArgb(0xFF, 0xFF, 0xD7);
    }

    public override TextControlScheme GetScheme()
    {
      // Built lazily on first request. GetScheme and SetScheme both copy, so callers never share
      // the cached instance.
      if (myScheme == null)
        myScheme = CreateScheme();
      return myScheme.Copy();
    }

    public override void SetScheme(TextControlScheme scheme)
    {
      myScheme = scheme.Copy();
    }

    public override Color ReadonlyBackground
    {
      get
      {
        this.SynchronizeColorsFromVsIfNeeded();
        // Read-only text uses the definition window background, or its default when that item is
        // missing.
        return this.myDefinitionWindowBackgroundColor;
      }
    }

    public override Color CodeEditorBackground
    {
      get
      {
        this.SynchronizeColorsFromVsIfNeeded();
        return this.myPlainTextBackgroundColor;
      }
    }

    public override Color CodeEditorForeground
    {
      get
      {
        this.SynchronizeColorsFromVsIfNeeded();
        return this.myPlainTextForegroundColor;
      }
    }

    public override Color KeywordColor
    {
      get
      {
        SynchronizeColorsFromVsIfNeeded();
        return myKeywordColor;
      }
    }

    public override Color CommentColor
    {
      get
      {
        SynchronizeColorsFromVsIfNeeded();
        return myCommentColor;
      }
    }

    public override Color PreprocessorKeywordColor
    {
      get
      {
        SynchronizeColorsFromVsIfNeeded();
        return myPreprocessorKeywordColor;
      }
    }

    public override Color StringColor
    {
      get
      {
        SynchronizeColorsFromVsIfNeeded();
        return myStringColor;
      }
    }

    public override Color MethodColor
    {
      get
      {
        // Queried from the host on every access, with no caching and no effect from the sync flag.
        // Color.Green is passed as the default argument.
        return VsColorUtilities.GetColorFromVS(MethodIdentifierAttribute, Color.Green, VsColorTypeEnum.FOREGROUND, myDte);
      }
    }

    public override Color ParameterColor
    {
      // Read on every access, with SystemColors.ControlText passed as the default argument.
      get { return VsColorUtilities.GetColorFromVS(ParameterIdentifierAttribute, SystemColors.ControlText, VsColorTypeEnum.FOREGROUND, myDte); }
    }

    public override Color TypeColor
    {
      // Read on every access, with Color.Blue passed as the default argument.
      get { return VsColorUtilities.GetColorFromVS(TypeIdentifierAttribute, Color.Blue, VsColorTypeEnum.FOREGROUND, myDte); }
    }
  }
}
