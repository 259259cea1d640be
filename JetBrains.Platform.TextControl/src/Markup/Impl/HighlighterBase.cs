/*
 * Holds what every highlighter shares, while subclasses supply its range, validity and document.
 * Layer, attributes, error stripe look, gutter mark and tooltip provider are fixed at
 * construction, either given directly or looked up in an attribute registry by ID. Tooltips are
 * fetched from the provider on demand under the shell read lock. Setting UserData tells the
 * document's markup model that this highlighter changed.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;
using JetBrains.Threading;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
  public abstract class HighlighterBase : IHighlighter, IRangeable
  {
    [NotNull]
    private readonly Key myKey;
    private readonly int myLayer;
    [CanBeNull]
    private readonly IHighlighterTooltipProvider myTooltip;
    [NotNull]
    private readonly HighlighterAttributes myAttributes;
    [NotNull]
    private readonly ErrorStripeAttributes myErrorStripeAttributes;
    private readonly AreaType myAreaType;
    [CanBeNull]
    private readonly string myAttributeId;
    [CanBeNull]
    private readonly IGutterMark myGutterMark;

    private object myUserData;

    /// <summary>
    /// Direct-attributes path: no registry is consulted, so AttributeId and GutterMark both stay
    /// null.
    /// </summary>
    protected HighlighterBase(AreaType areaType, Key key, int layer, HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
    {
      myAreaType = areaType;
      myAttributes = attributes;
      myTooltip = tooltip;
      myErrorStripeAttributes = errorStripeAttributes;
      myLayer = layer;

      myAttributeId = null;
      myKey = key;
    }

    protected HighlighterBase(AreaType areaType, Key key, int layer, [NotNull] string attributeId, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip, IHighlightingAttributeRegistry registry)
    {
      myAreaType = areaType;
      var layerFromRegistry = registry.GetLayer(attributeId);
      // A registry layer of -1 (returned for an unregistered ID or one declared without a layer)
      // lets the caller's layer win: registry 3 and caller 1 gives 3, registry -1 and caller 1
      // gives 1.
      myLayer = (layerFromRegistry >= 0) ? layerFromRegistry : layer;
      myAttributeId = attributeId;
      myAttributes = registry.GetAttributes(attributeId);
      // Caller stripe attributes override the registered ones only when they are showing;
      // otherwise the registry entry for attributeId is used.
      myErrorStripeAttributes = errorStripeAttributes.IsShowing ? errorStripeAttributes : registry.GetErrorStripeAttributes(attributeId);
      myGutterMark = registry.GetGutterMark(attributeId);
      myTooltip = tooltip;
      myKey = key;
    }

    public abstract bool IsValid { get; }

    [CanBeNull]
    public IGutterMark GutterMark
    {
      get { return myGutterMark; }
    }

    public object UserData
    {
      get
      {
        return myUserData;
      }
      set
      {
        // The value is stored before the event fires, so modification handlers already see the new
        // UserData; the markup model is looked up from Document on every set.
        myUserData = value;

        IDocumentMarkup markupModel = PlatformObsoleteStatics.Instance.GetComponent<IDocumentMarkupManager>().GetMarkupModel(Document);
        ((IDocumentMarkupImpl)markupModel).FireHighlighterModified(this);
      }
    }

    public abstract TextRange Range { get; }

    public abstract IDocument Document { get; }

    [NotNull]
    public Key Key
    {
      get { return myKey; }
    }

    [NotNull]
    public HighlighterAttributes Attributes
    {
      get { return myAttributes; }
    }

    [NotNull]
    public ErrorStripeAttributes ErrorStripeAttributes
    {
      get { return myErrorStripeAttributes; }
    }

    public string ToolTip
    {
      get
      {
        if (myTooltip == null)
          return null;

        if (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().IsReadAccessAllowed) // Avoiding recursion inside lock
          return myTooltip.GetTooltip(this);

        // Without read access, the provider runs inside the reentrancy guard under a newly taken
        // read lock; if the guard does not run the action, result stays null and so does the
        // tooltip.
        string result = null;
        PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.TryExecute("HightlighterImplBase.ToolTip", () =>
        {
          using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
          {
            result = myTooltip.GetTooltip(this);
          }
        });
        return result;
      }
    }

    public RichTextBlock RichTextToolTip
    {
      get
      {
        if (myTooltip == null)
          return null;

        if (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().IsReadAccessAllowed) // Avoiding recursion inside lock
          return myTooltip.GetRichTooltip(this);

        RichTextBlock result = null;
        // Same guarded path as ToolTip, with the same guard name, but asking the provider for rich
        // text.
        PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.TryExecute("HightlighterImplBase.ToolTip", () =>
        {
          using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
          {
            result = myTooltip.GetRichTooltip(this);
          }
        });
        return result;
      }
    }

    [CanBeNull]
    public string ErrorStripeToolTip
    {
      get
      {
        if (myTooltip == null)
          return null;

        // Unlike the two tooltips above, this always takes the read lock, with no check for
        // existing read access and no reentrancy guard.
        using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
          return myTooltip.GetTooltipForErrorStripe(this);
      }
    }

    public int Layer
    {
      get { return myLayer; }
    }

    public AreaType AreaType
    {
      get { return myAreaType; }
    }

    [CanBeNull]
    public string AttributeId
    {
      get { return myAttributeId; }
    }
  }
}
