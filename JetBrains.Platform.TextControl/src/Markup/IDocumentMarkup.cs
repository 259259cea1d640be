using System;
using System.Collections.Generic;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Impl;
using JetBrains.UI;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Markup
{
  /// <summary>
  /// Tells whether a highlighter covers just its range or the whole lines it touches.
  /// </summary>
  public enum AreaType
  {
    /// <summary>
    /// The highlighting will be done for exactly the specified range. This type is recommended for editor highlighter.
    /// Start of the highlighted area is specified by the start of the range. End of the area is specified by the end of the range.
    /// </summary>
    EXACT_RANGE,

    /// <summary>
    /// The highlighting will be done for the whole lines subtended by the specified range.
    /// This type is recommended for error stripe highlighters and fold/unfold highlighters.
    /// The highlighting is done under following rule: Start of the area is specified by the start of the line with the start of the range. End of the area is specified by the complete end of line containing the end of the range.
    /// </summary>
    LINES_IN_RANGE
  }

  /// <summary>
  /// Kind of mark a highlighter puts on the error stripe.
  /// </summary>
  public enum ErrorStripeKind
  {
    /// <summary>
    /// No error stripe marks at all. Gutter mark still can be displayed.
    /// </summary>
    None,

    /// <summary>
    /// Regular error stripe mark.
    /// </summary>
    Warnings,

    /// <summary>
    /// Error error stripe mark.
    /// </summary>
    Errors
  }

  /// <summary>
  /// How a highlighting color is picked in a high contrast theme.
  /// </summary>
  public enum HighContrastMode
  {
    /// <summary>
    /// High contrast mode - Neutral, taken from the style.
    /// </summary>
    Neutral,

    /// <summary>
    /// High contrast mode - Same as Light.
    /// </summary>
    SameAsLight,

    /// <summary>
    /// High contrast mode - Same as Dark.
    /// </summary>
    SameAsDark,

    /// <summary>
    /// High contrast mode - Automatic, will follow the luminosity of the syntax highlighting attribute.
    /// </summary>
    Automatic,

    /// <summary>
    /// High contrast mode - None.
    /// </summary>
    None
  }

  /// <summary>
  /// Z-order layers. Higher values are drawn above lower ones, so selection sits above errors, dead
  /// code, syntax and the caret row.
  /// </summary>
  public static class HighlighterLayer
  {
    /// <summary>
    /// Layer for the highlighter representing caret row background.
    /// </summary>
    public const int CARET_ROW = 1000;

    /// <summary>
    /// Layer for the highlighter representing syntax highlighting.
    /// </summary>
    public const int SYNTAX = 2000;

    /// <summary>
    /// Layer for the highlighter representing dead code.
    /// </summary>
    public const int DEADCODE = 3000;

    /// <summary>
    /// Layer for the highlighter representing errors in source code.
    /// </summary>
    public const int ERROR = 4000;

    /// <summary>
    /// Layer for the highlighter representing selection.
    /// </summary>
    public const int SELECTION = 5000;
  }

  /// <summary>
  /// Represents the mark-up model of a document. Adds or removes highlighters and fires the changed event when the highlighter information has changed.
  /// </summary>
  public interface IDocumentMarkup : IDisposable
  {
    /// <summary>
    /// Gets the associated document of this document markup - the document that the highlighter operates on.
    /// </summary>
    [NotNull]
    IDocument Document { get; }

    /// <summary>
    /// Associates a new highlighter with this document markup.
    /// </summary>
    /// <param name="key">
    /// Identifies the highlighter, clients should use some static class constants placeholder here.</param>
    /// <param name="range">Document range of this highlighter.</param>
    /// <param name="areaType"></param>
    /// <param name="layer">
    /// Z-order of the highlighter, clients should use some of <see cref="HighlighterLayer"/> constants.
    /// </param>
    /// <param name="attributes">Syntax highlighting attributes to show. </param>
    /// <param name="errorStripeAttributes"></param>
    /// <param name="tooltip">Tooltip description</param>
    /// <returns></returns>
    [NotNull]
    IHighlighter AddHighlighter([CanBeNull] Key key, TextRange range, AreaType areaType, int layer, HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, [CanBeNull] IHighlighterTooltipProvider tooltip);

    /// <summary>
    /// Associates a new highlighter with this document markup, taking the attributes by their identifier.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="range"></param>
    /// <param name="areaType"></param>
    /// <param name="layer"></param>
    /// <param name="attributeId"></param>
    /// <param name="errorStripeAttributes"></param>
    /// <param name="tooltip"></param>
    /// <returns></returns>
    [NotNull]
    IHighlighter AddHighlighter([CanBeNull] Key key, TextRange range, AreaType areaType, int layer, [NotNull] string attributeId, ErrorStripeAttributes errorStripeAttributes, [CanBeNull] IHighlighterTooltipProvider tooltip);

    /// <summary>
    /// Gets an <see cref="IEnumerable{T}"/> over all the highlighters.
    /// </summary>
    IEnumerable<IHighlighter> GetHighlightersEnumerable();

    /// <summary>
    /// Gets an <see cref="IEnumerable{T}"/> over all the highlighters with the given key.
    /// </summary>
    /// <param name="key"></param>
    IEnumerable<IHighlighter> GetHighlightersEnumerable(Key key);

    /// <summary>
    /// Gets all the highlighters over the specified range.
    /// </summary>
    IEnumerable<IHighlighter> GetHighlightersOver(TextRange textRange);

    /// <summary>
    /// Removes the given highlighter from this markup.
    /// </summary>
    bool RemoveHighlighter([CanBeNull] IHighlighter highlighter);

    /// <summary>
    /// Raised when highlighters change; changes inside a batch cookie can be reported together.
    /// </summary>
    event Action<DocumentMarkupModifiedEventArgs> Changed;
    /// <summary>
    /// Dispose the returned cookie to end the batch.
    /// </summary>
    IDisposable BatchChangeCookie();
  }

  /// <summary>
  /// Provides access to document markup (<see cref="IDocumentMarkup"/>) by document.
  /// </summary>
  public interface IDocumentMarkupManager
  {
    /// <summary>
    /// Markup of the given document; never null.
    /// </summary>
    [NotNull]
    IDocumentMarkup GetMarkupModel([NotNull] IDocument document);
  }

  /// <summary>
  /// Represents a mark of a highlighter.
  /// </summary>
  public interface IGutterMark : IAutomation, INotifyPropertyChanged
  {
    /// <summary>
    /// Gets a value indicating whether this mark is clickable.
    /// </summary>
    bool IsClickable { get; }
    
    /// <summary>
    /// Called when a clickable mark is clicked, with the highlighter that owns it.
    /// </summary>
    void OnClick(IHighlighter highlighter);
  }

  /// <summary>
  /// Represents a syntax highlighting information with text <see cref="ToolTip"/> or <see cref="RichTextToolTip"/>, attributes and <see cref="ErrorStripeAttributes"/>.
  /// </summary>
  public interface IHighlighter : IRangeable
  {
    /// <summary>
    /// Free slot for the client; the markup does not read it.
    /// </summary>
    object UserData { get; set; }
    /// <summary>
    /// Key given when it was added; may be null.
    /// </summary>
    Key Key { get; }
    /// <summary>
    /// Z-order layer, as in HighlighterLayer.
    /// </summary>
    int Layer { get; }

    AreaType AreaType { get; }
    /// <summary>
    /// Set when the highlighter was added by attribute id.
    /// </summary>
    string AttributeId { get; }

    HighlighterAttributes Attributes { get; }
    ErrorStripeAttributes ErrorStripeAttributes { get; }

    /// <summary>
    /// Mark shown in the gutter, if any.
    /// </summary>
    IGutterMark GutterMark { get; }

    /// <summary>
    /// Tooltip texts for the editor and for the error stripe.
    /// </summary>
    string ToolTip { get; }
    string ErrorStripeToolTip { get; }
    RichTextBlock RichTextToolTip { get; }
  }

  /// <summary>
  /// <em>Temporary interface</em>, do not develop around it or use it, it will be phased out with further removal.
  /// </summary>
  public interface IHighlighterCustomization
  {
    /// <summary>
    /// Attributes adjusted for the given highlighter.
    /// </summary>
    [NotNull]
    HighlighterAttributes GetCustomizedHighlighterAttributes([NotNull] IHighlighter highlighter);

    /// <summary>
    /// Attributes adjusted for a registered id.
    /// </summary>
    [NotNull]
    HighlighterAttributes GetCustomizedRegisteredHighlighterAttributes([NotNull] string sHighlighterAttributeId);
  }

  /// <summary>
  /// Provides tooltip text or rich presentation for a highlighter.
  /// </summary>
  public interface IHighlighterTooltipProvider
  {
    /// <summary>
    /// Null when there is no plain tooltip.
    /// </summary>
    [CanBeNull]
    string GetTooltip(IHighlighter highlighter);

    [NotNull]
    RichTextBlock GetRichTooltip(IHighlighter highlighter);

    /// <summary>
    /// Null when there is no error stripe tooltip.
    /// </summary>
    [CanBeNull]
    string GetTooltipForErrorStripe(IHighlighter highlighter);
  }

  /// <summary>
  /// Provides the means to register highlighter attributes (<see cref="HighlighterAttributes"/>) and to get them by identifier.
  /// </summary>
  public interface IHighlightingAttributeRegistry
  {
    /// <summary>
    /// Gets highlighter atributes by an identifier.
    /// </summary>
    /// <param name="id">Text identifier.</param>
    /// <returns></returns>
    [NotNull]
    HighlighterAttributes GetAttributes([NotNull] string id);

    /// <summary>
    /// Gets error stripe attributes by an identifier.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    ErrorStripeAttributes GetErrorStripeAttributes(string id);

    /// <summary>
    /// Gets gutter mark by an identifier.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    IGutterMark GetGutterMark(string id);

    /// <summary>
    /// Gets layer by an identifier.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    int GetLayer(string id);

    /// <summary>
    /// Registers default attributes for id for as long as the lifetime lasts.
    /// </summary>
    void RegisterKey(Lifetime lifetime, string id, HighlighterAttributes defaultAttributes);
  }

  /// <summary>
  /// Priority values by kind of highlighting; a larger value means a higher priority.
  /// </summary>
  public static class VSPriority
  {
    public const int IDENTIFIERS = 40;
    public const int DEADCODE = 60;
    public const int ERRORS = 850;
    /// <summary>
    /// 10001 sits just above 10000 and far above the others.
    /// </summary>
    public const int USAGES = 10000 + 1;
  }
}
