/*
 * Keeps a list of highlighters to show on an editor's error stripe, ordered by start offset, and
 * draws them as short horizontal marks in an off-screen 32-bit bitmap. The stripe also has a
 * status icon at the top. It maps mouse Y positions back to highlighters for the cursor, tooltips
 * and caret navigation. Init calls the subclass's ObtainAllHighlighters and then subscribes to
 * markup changes. Markup changes, colour changes and indicator-state changes call
 * InvalidateRender, and the grouping event batches those calls into one RenderNow. RenderNow
 * builds a fresh HighlighterPositionCache, redraws the bitmap under a read lock, then freezes the
 * cache. Paint stretches that bitmap onto the control, so mouse lookups between renders use the
 * positions that were drawn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations.Structures;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl.ErrorStripeProto;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Src.BaseImpl;
using JetBrains.Threading;
using JetBrains.UI;
using JetBrains.UI.Icons;
using JetBrains.UI.Interop;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Colors;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Util.Lazy;
using JetBrains.Util.Special;
using JetBrains.Platform.CommonServices.TextControlServices;

namespace JetBrains.TextControl.BaseImpl
{
  using Graphics = System.Drawing.Graphics;

  public abstract class ErrorStripeDocumentBase
  {
    /// <summary>
    /// Render requests arriving within half a second of each other are grouped into a single
    /// RenderNow call.
    /// </summary>
    private static readonly TimeSpan OptionErrorStripeUpdateInterval = TimeSpan.FromSeconds(0.5);
    /// <summary>
    /// Pixel tolerance: marks whose Y values differ by no more than 2 count as one position, both
    /// for hit-testing and for choosing which mark to draw.
    /// </summary>
    private const int DELTA = 2;
    /// <summary>
    /// Horizontal margin left blank on each side of a mark, so a 16 px stripe draws marks 10 px
    /// wide starting at x = 3.
    /// </summary>
    private const int ERROR_LINE_GAP = 3;
    private const int ERROR_LINE_HEIGHT = 2;
    /// <summary>
    /// Selects the status icon and text; every change also requests a render and raises GottenDirty
    /// (see the constructor).
    /// </summary>
    public readonly IProperty<ErrorStripeIndicatorState> ErrorStripeIndicatorState = new Property<ErrorStripeIndicatorState>("ErrorStripeIndicatorState");

    /// <summary>
    /// Raised when the indicator state changes and after each completed render, so the host control
    /// knows it should repaint.
    /// </summary>
    public readonly ISimpleSignal GottenDirty = new SimpleSignal("GottenDirty");

    [NotNull] protected readonly GroupingEvent myRender;
    /// <summary>
    /// Must stay sorted by Range.StartOffset: IndexForOffset inserts by binary search, and
    /// IndexForY binary-searches by Y, which assumes Y never decreases along the list.
    /// </summary>
    [NotNull] protected readonly List<IHighlighter> myHighlightersToShow = new List<IHighlighter>();
    /// <summary>
    /// Holds the current back buffer and the position cache used to draw it; each replaced value is
    /// disposed, which frees its bitmap.
    /// </summary>
    [NotNull] protected readonly IProperty<RenderInfo> myRenderInfo;

    /// <summary>
    /// The handler supplies the current view size as the result of Fire(); every coordinate mapping
    /// here depends on that answer.
    /// </summary>
    public readonly ISignal<OutEventArgs<Size>> ViewSizeRequested = new Signal<OutEventArgs<Size>>("ViewSizeRequested");

    /// <summary>
    /// Memoised stripe colours keyed by attribute id, cleared when the scheme colours change
    /// because every cached colour is contrast-adjusted against the scheme background.
    /// </summary>
    private readonly Dictionary<string, Color> myColorsCache = new Dictionary<string, Color>();
    private readonly IShellLocks myShellLocks;
    [NotNull] protected readonly ITextControl                            myTextControl;
    private readonly IHighlighterCustomization _highlighterCustomization;
    private readonly DefaultTextControlSchemeManager _defaultTextControlSchemeManager;
    private readonly JetBrains.UI.Icons.IThemedIconManager _iconman;
    private readonly IErrorStripeStyleService myErrorStripeStyleService = SErrorStripeStyleService.GetInstance();
    private readonly IDocumentMarkupManager myDocumentMarkupManager;
    [NotNull] private readonly Lifetime myLifetime;

    protected ErrorStripeDocumentBase([NotNull] Lifetime lifetime, [NotNull] ITextControl textControl,
        IShellLocks shellLocks, IDocumentMarkupManager documentMarkupManager, IHighlighterCustomization highlighterCustomization, DefaultTextControlSchemeManager defaultTextControlSchemeManager, JetBrains.UI.Icons.IThemedIconManager iconman)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (textControl == null) throw new ArgumentNullException("textControl");

      myLifetime = lifetime;
      myTextControl = textControl;
      myShellLocks = shellLocks;
      _highlighterCustomization = highlighterCustomization;
      _defaultTextControlSchemeManager = defaultTextControlSchemeManager;
      _iconman = iconman;
      myDocumentMarkupManager = documentMarkupManager;

      // The document-change subscription is removed automatically when the lifetime ends.
      lifetime.AddBracket(
          () => { textControl.Document.DocumentChanged += OnDocumentChanged; },
          () => { textControl.Document.DocumentChanged -= OnDocumentChanged; });

      // The render event is bound to the same lifetime, so no render runs after this object's
      // lifetime has ended.
      myRender = shellLocks.CreateGroupingEvent(lifetime, "RenderErrorStripe", ErrorStripeDocumentBase.OptionErrorStripeUpdateInterval, null);

      myRender.Outgoing.Advise(lifetime, RenderNow);

      // The indicator property is tied to the lifetime so its subscribers are released with it.
      lifetime.Add(ErrorStripeIndicatorState);
      // A state change both schedules a redraw and tells the host to repaint, because the icon is
      // drawn on every Paint.
      this.ErrorStripeIndicatorState.Change.FlowInto(lifetime, myRender.IncomingDontProlongate);
      this.ErrorStripeIndicatorState.Change.FlowInto(lifetime, GottenDirty);
      // After each render the back buffer holds new content, so the host is asked to repaint.
      myRender.Outgoing.FlowInto(lifetime, GottenDirty);

      // The placeholder is a 1×1 buffer with a frozen, empty cache, so every lookup before the
      // first render returns ratio 0. Its size differs from any real view, so the first RenderNow
      // replaces it with a properly sized RenderInfo.
      RenderInfo renderInfo = new RenderInfo(
          sizeBackBuffer: new Size(1, 1),
          highlighterPositionCache: GeneralUtil.With(new HighlighterPositionCache(this), hpc => hpc.Freeze()),
          rectMarkersSpace: new Rectangle(Point.Empty, new Size(1, 1)));
      myRenderInfo = new Property<RenderInfo>("ErrorStripeDocument.RenderInfo", renderInfo);
      myRenderInfo.DisposeEachValue(lifetime);

      // The indicator icons come from the current icon theme, so a theme switch triggers a redraw
      // and repaint.
      iconman.CurrentIconTheme.Change.Advise_NoAcknowledgement(lifetime, () =>
      {
        this.InvalidateRender();
      });

      // Cached colours were contrast-adjusted against the old background, so they are dropped
      // before the redraw.
      defaultTextControlSchemeManager.ColorsChanged.Advise(lifetime, () =>
      {
        myColorsCache.Clear();
        this.InvalidateRender();
      });
    }

    [NotNull]
    public ITextControl TextControl
    {
      get { return myTextControl; }
    }

    /// <summary>
    /// The view Y is converted to back-buffer coordinates, because mark positions are computed in
    /// back-buffer space. With a 400 px buffer shown in an 800 px view, y = 600 becomes 300.
    /// </summary>
    public Cursor GetCursor(int y)
    {
      y = myRenderInfo.Value.ScaleY(y, ViewSizeRequested.Fire());
      IHighlighter highlighter = GetHighlighterForMouseY(y);
      return highlighter == null ? Cursors.Default : Cursors.Hand;
    }

    /// <summary>
    /// Runs under the shell's reentrancy guard and then a read lock, because it reads highlighter
    /// ranges and document coordinates.
    /// </summary>
    public void GetTooltip(ErrorStripeTooltipEventArgs args)
    {
      void ExecuteInner() 
      {
        void InnerExecuteWithReadLock()
        {
          // The top indicator band shows a status summary instead of a per-mark tooltip.
          if (IndicatorRectangle.Contains(args.ClientPoint))
          {
            // We want to report status of the error stripe.
            string text = GetIndicatorText();
            if (text != null)
            {
              args.SetTooltip(text, null, IndicatorRectangle);
            }

            return;
          }

          // We want to report highlighter that are rendered on the position pointed by the mouse.
          RenderInfo renderInfo = myRenderInfo.Value;

          // The mouse point is scaled to back-buffer space before searching, matching how marks
          // were positioned.
          int y = renderInfo.ScaleY(args.ClientPoint.Y, ViewSizeRequested.Fire());
          IHighlighter h = GetHighlighterForMouseY(y);
          if (h == null)
          {
            return;
          }

          // When a highlighter has no tooltip of its own, errors and warnings get a generic word.
          // Other kinds without a tooltip show nothing.
          string toolTip = h.ErrorStripeToolTip;
          if (StringUtil.IsEmpty(toolTip))
          {
            if (h.ErrorStripeAttributes.Kind == ErrorStripeKind.Errors)
            {
              toolTip = "Error";
            }
            else if (h.ErrorStripeAttributes.Kind == ErrorStripeKind.Warnings)
            {
              toolTip = "Warning";
            }
          }

          if (StringUtil.IsEmpty(toolTip))
          {
            return;
          }

          // The painter shows the text with an error or warning icon matching the highlighter's
          // kind.
          PresentableItemTipPainter tipPainter = new PresentableItemTipPainter(toolTip, _iconman);
          if (h.ErrorStripeAttributes.Kind == ErrorStripeKind.Errors)
          {
            tipPainter.PresentableItem.Value.Images.Add(CommonThemedIcons.Error.Id, new RichText("Error"));
          }
          else if (h.ErrorStripeAttributes.Kind == ErrorStripeKind.Warnings)
          {
            tipPainter.PresentableItem.Value.Images.Add(CommonThemedIcons.Warning.Id, new RichText("Warning"));
          }

          // The tooltip area is a full-width band ±DELTA around the mark. For dY = 100.4 this
          // gives top = floor(98.4) = 98 and bottom = floor(102.4) + 1 = 103. The tooltip is set
          // only if the pointer lies inside that band.
          double dY = CalculateY(h);
          Rectangle rectYWindow = Rectangle.FromLTRB(0, (int)Math.Floor(dY - DELTA), ViewSizeRequested.Fire().Width, (int)Math.Floor(dY + DELTA) + 1);
          if (rectYWindow.Contains(args.ClientPoint))
          {
            args.SetTooltip(toolTip, tipPainter, rectYWindow);
          }
        }
        myShellLocks.ExecuteWithReadLock(InnerExecuteWithReadLock);
      }
      
      myShellLocks.ReentrancyGuard.TryExecute("ESB.GetTooltip", ExecuteInner);
    }

    /// <summary>
    /// Must run once after construction. It fills the list through the subclass and then listens
    /// for markup changes. The model is fetched twice, and the second result is subscribed only if
    /// it is a different object, so one model is never subscribed twice.
    /// </summary>
    public void Init()
    {
      ObtainAllHighlighters();

      IDocumentMarkup model1 = myDocumentMarkupManager.GetMarkupModel(myTextControl.Document);
      AddMarkupModelListeners(model1);

      IDocumentMarkup model2 = myDocumentMarkupManager.GetMarkupModel(myTextControl.Document);
      if (model1 != model2)
      {
        AddMarkupModelListeners(model2);
      }

      this.InvalidateRender();
    }

    /// <summary>
    /// Clicking a mark moves the caret to the start of the chosen highlighter; clicking empty
    /// stripe space does nothing.
    /// </summary>
    public void OnMouseDown(int y)
    {
      using (myShellLocks.UsingReadLock())
      {
        y = myRenderInfo.Value.ScaleY(y, ViewSizeRequested.Fire());
        IHighlighter highlighter = GetHighlighterForMouseY(y);
        if (highlighter == null)
        {
          return;
        }

        // The caret target is the highlighter picked by GetHighlighterForMouseY, the top-layer
        // entry near that Y.
        myTextControl.Caret.MoveTo(highlighter.Range.StartOffset, CaretVisualPlacement.Generic);
      }
    }

    /// <summary>
    /// Called once per render; subclasses may return a derived cache that overrides
    /// GetScrollRatioCore.
    /// </summary>
    protected virtual HighlighterPositionCache CreateHighlighterPositionCacheInstance()
    {
      return new HighlighterPositionCache(this);
    }

    /// <summary>
    /// Blits the back buffer stretched to the current view size. If the sizes differ, the stretched
    /// old image is still shown while a redraw at the new size is scheduled.
    /// </summary>
    public void Paint(Graphics graphics)
    {
      var sizeView = ViewSizeRequested.Fire();
      if (!myRenderInfo.Value.Paint(graphics, sizeView))
      {
        this.InvalidateRender();
      }

      // The indicator is painted over the blitted marks on every Paint, so it is never part of the
      // back buffer.
      Helpers.RenderBuffered(
          graphics,
          new Rectangle(Point.Empty, sizeView),
          RenderIndicator,
          true);
    }

    /// <summary>
    /// Two highlighters share one mark if the first has a strictly higher stripe kind, or if both
    /// have the same Key object with different attribute ids.
    /// </summary>
    private static bool CanMerge(IHighlighter h1, IHighlighter h2)
    {
      return h1.ErrorStripeAttributes.Kind > h2.ErrorStripeAttributes.Kind
             || (ReferenceEquals(h1.Key, h2.Key) && h1.AttributeId != h2.AttributeId);
    }

    /// <summary>
    /// Resolves the colour from the registered attributes named by
    /// ErrorStripeColorHighlighterAttributeId, then adjusts it for contrast against the editor
    /// background and caches it. If the id is empty, it logs and returns an uncached half-and-half
    /// mix of the scheme background and foreground.
    /// </summary>
    protected Color GetHighlighterColor([NotNull] IHighlighter highlighter)
    {
      string colorAttributeId = highlighter.ErrorStripeAttributes.ErrorStripeColorHighlighterAttributeId;
      if (StringUtil.IsEmpty(colorAttributeId))
      {
        Logger.LogException(new InvalidOperationException(string.Format(
            "The ErrorStripeColorHighlighterAttributeId on highlighter {0} is not expected to be empty at this point.",
            highlighter.AttributeId.QuoteIfNeeded())));
        return ColorManagement.Mix(TextControl.Scheme.Attributes.BackgroundColor,
            TextControl.Scheme.Attributes.Color, 0.5);
      }

      Color result;
      if (!myColorsCache.TryGetValue(colorAttributeId, out result))
      {
        HighlighterAttributes highlighterAttributes =
            _highlighterCustomization.GetCustomizedRegisteredHighlighterAttributes(colorAttributeId);

        // A mismatched effect type is logged, but that entry's colour is still used.
        if (highlighterAttributes.Effect.Type != EffectType.ERROR_STRIPE_MARK)
        {
          Logger.LogException(new InvalidOperationException(string.Format(
              "The highlighter {0} references the error stripe mark color highlighter {1} which has its effect type set to {2} instead of {3}.",
              highlighter.AttributeId.QuoteIfNeeded(), colorAttributeId.QuoteIfNeeded(),
              highlighterAttributes.Effect.Type, EffectType.ERROR_STRIPE_MARK)));
        }

        result = highlighterAttributes.Color;
        result = ColorManagement.GetContastedForeground(TextControl.Scheme.Attributes.BackgroundColor, result, min_gamma: 0.1, min_deltaH: 0.02, max_deltaH: 0.66);
        myColorsCache.Add(colorAttributeId, result);
      }

      return result;
    }

    /// <summary>
    /// Derives a colour from the highlighter's own editor attributes. A defined background colour
    /// wins when the foreground is undefined or the background differs from the editor background.
    /// Otherwise it falls back to foreground, then effect colour, effect fill colour, and finally
    /// the scheme foreground. The cache key is the highlighter's AttributeId, in the same
    /// dictionary as GetHighlighterColor.
    /// </summary>
    private Color GetHighlighterColor_EditorColors([NotNull] IHighlighter highlighter)
    {
      Color result;
      if (!myColorsCache.TryGetValue(highlighter.AttributeId, out result))
      {
        HighlighterAttributes a = highlighter.GetCustomizedHighlighterAttributes(_highlighterCustomization);
        result = a.Color;
        double? bgOpacity = a.ForegroundOpacity;

        if (a.BackgroundColor != HighlighterAttributes.UNDEFINED_COLOR
            && (result == HighlighterAttributes.UNDEFINED_COLOR
                || a.BackgroundColor != TextControl.Scheme.Attributes.BackgroundColor))
        {
          result = a.BackgroundColor;
          bgOpacity = a.BackgroundOpacity;
        }

        if (result == HighlighterAttributes.UNDEFINED_COLOR)
        {
          result = a.Effect.Color;
        }

        if (result == HighlighterAttributes.UNDEFINED_COLOR)
        {
          result = a.Effect.FillColor;
        }

        if (result == HighlighterAttributes.UNDEFINED_COLOR)
        {
          result = TextControl.Scheme.Attributes.Color;
        }

        // For an opacity of 0.5, the colour is alpha-blended over the editor background with alpha
        // (byte)(0.5 × 255) = 127.
        if ((bgOpacity ?? 1.0) < 1.0)
        {
          result = VsSpecialColorTable.GetAlphaBlendedColor(null, result,
              TextControl.Scheme.Attributes.BackgroundColor, (byte) ((bgOpacity ?? 1.0) * 255));
        }

        result = ColorManagement.GetContastedForeground(TextControl.Scheme.Attributes.BackgroundColor, result, min_gamma: 0.3,
            min_deltaH: 0.02, max_deltaH: 0.66);

        myColorsCache.Add(highlighter.AttributeId, result);
      }

      return result;
    }

    /// <summary>
    /// Marks are placed inside this rectangle, produced from the full view by the Dock helper with
    /// the scroll-bar arrow height. Overriding it changes both drawing and hit-testing, since both
    /// use MarkersSpaceRect.
    /// </summary>
    protected virtual Rectangle GetMarkersSpaceRect(Size sizeView)
    {
      Rectangle markersSpaceRect = new Rectangle(Point.Empty, sizeView);
      markersSpaceRect.Dock(DockStyle.Top, SystemInformation.VerticalScrollBarArrowHeight);
      return markersSpaceRect;
    }

    private void AddMarkupModelListeners([NotNull] IDocumentMarkup model)
    {
      if (model == null)
      {
        throw new ArgumentNullException("model");
      }

      // Automatically unsubscribes when the 'myLifetime' terminates.
      myLifetime.AddBracket(
          () => { model.Changed += HighlighterChanged; },
          () => { model.Changed -= HighlighterChanged; });
    }

    /// <summary>
    /// Y = MarkersSpaceRect.Top + ratio × Height, where ratio is the cache's scroll ratio for the
    /// start line. With Top 17, Height 400 and ratio 0.25, Y = 117. Invalid highlighters are
    /// rejected because their range can no longer be mapped.
    /// </summary>
    private double CalculateY([NotNull] IRangeable highlighter)
    {
      if (!highlighter.IsValid)
      {
        throw new InvalidOperationException("The highlighter must be valid.");
      }

      var markersSpaceRect = myRenderInfo.Value.MarkersSpaceRect;
      return markersSpaceRect.Top + myRenderInfo.Value.HighlighterPositionCache
                 .GetScrollRatio(highlighter.Document.GetCoordsByOffset(highlighter.Range.StartOffset).Line)*
             myRenderInfo.Value.MarkersSpaceRect.Height;
    }

    /// <summary>
    /// Starting at index, scans forward over entries whose Y lies within DELTA of the first entry's
    /// Y. It returns the one with the highest Layer, keeping the earliest on ties, and outputs the
    /// first index past the group. For Ys 100, 101, 101.5, 103 with layers 1, 3, 3, 0, it returns
    /// the second entry and outputs 3.
    /// </summary>
    private int FindNextHighlighter(int index, out int startNextSearchFromIndex)
    {
      IHighlighter currentHighlighter = myHighlightersToShow[index];
      int resultHighlighterIndex = index;
      int layer = currentHighlighter.Layer;
      double currentY = CalculateY(currentHighlighter);

      index += 1;
      while (index < myHighlightersToShow.Count)
      {
        IHighlighter otherHighlighter = myHighlightersToShow[index];
        double otherY = CalculateY(otherHighlighter);
        if (otherY - currentY > DELTA)
        {
          break;
        }

        if (otherHighlighter.Layer > layer)
        {
          layer = otherHighlighter.Layer;
          resultHighlighterIndex = index;
        }
        index++;
      }
      startNextSearchFromIndex = index;

      return resultHighlighterIndex;
    }

    /// <summary>
    /// Binary searches give the index range for y ± DELTA. The first entry within DELTA of y
    /// anchors a group, and that group's top-layer highlighter is returned. The result is null when
    /// no mark is that close.
    /// </summary>
    private IHighlighter GetHighlighterForMouseY(int y)
    {
      IHighlighter result = null;
      // IndexForY returns insertion points, which may be −1 or Count after adjustment, so both
      // ends are clamped to valid indices.
      int minIndex = Math.Max(IndexForY(y - DELTA), 0);
      int maxIndex = Math.Min(IndexForY(y + DELTA), myHighlightersToShow.Count - 1);

      for (int index = minIndex; index <= maxIndex; index++)
      {
        if (Math.Abs(CalculateY(myHighlightersToShow[index]) - y) <= DELTA)
        {
          int startNextSearchFromIndex;
          index = FindNextHighlighter(index, out startNextSearchFromIndex);
          result = myHighlightersToShow[index];
          break;
        }
      }

      return result;
    }

    // NULL if and only if no text should be shown.
    [CanBeNull]
    private string GetIndicatorText()
    {
      switch (ErrorStripeIndicatorState.Value)
      {
        case JetBrains.TextControl.ErrorStripeIndicatorState.Unset:
          return null;
        case JetBrains.TextControl.ErrorStripeIndicatorState.DaemonDisabled:
          return "Analysis is switched off";
        case JetBrains.TextControl.ErrorStripeIndicatorState.DaemonPaused:
          return "Analysis will start shortly";
        case JetBrains.TextControl.ErrorStripeIndicatorState.RepaintPending:
          return "Analysis in progress";
      }

      // Only valid highlighters are counted, and kinds other than errors and warnings are ignored.
      // Three errors and one warning give "3 errors and 1 warning"; N0 adds digit-group separators
      // for large counts.
      int nWarnings = 0;
      int nErrors = 0;
      foreach (IHighlighter highlighter in myHighlightersToShow)
      {
        if (highlighter.IsValid)
        {
          switch (highlighter.ErrorStripeAttributes.Kind)
          {
            case ErrorStripeKind.Errors:
              nErrors++;
              break;
            case ErrorStripeKind.Warnings:
              nWarnings++;
              break;
          }
        }
      }

      if (nErrors > 0 && nWarnings > 0)
      {
        return string.Format("{0:N0} {1} and {2:N0} {3}", nErrors, NounUtil.ToPluralOrSingular("error", nErrors),
            nWarnings, NounUtil.ToPluralOrSingular("warning", nWarnings));
      }

      if (nErrors > 0)
      {
        return string.Format("{0:N0} {1}", nErrors, NounUtil.ToPluralOrSingular("error", nErrors));
      }

      if (nWarnings > 0)
      {
        return string.Format("{0:N0} {1}", nWarnings, NounUtil.ToPluralOrSingular("warning", nWarnings));
      }

      return "No errors or warnings.";
    }

    /// <summary>
    /// Added highlighters that show on the stripe are inserted at their offset-ordered position;
    /// removed ones are taken out by a linear search. Either way a redraw is scheduled.
    /// </summary>
    private void HighlighterChanged(DocumentMarkupModifiedEventArgs args)
    {
      foreach (IHighlighter highlighter in args.Added)
      {
        if (highlighter.ErrorStripeAttributes.IsShowing)
        {
          // Inserting at the binary-search position keeps the list sorted by start offset, which
          // IndexForY and the render loop depend on.
          myHighlightersToShow.Insert(IndexForOffset(highlighter.Range.StartOffset), highlighter);
        }
      }

      foreach (IHighlighter highlighter in args.Removed)
      {
        if (highlighter.ErrorStripeAttributes.IsShowing)
        {
          myHighlightersToShow.Remove(highlighter);
        }
      }

      this.InvalidateRender();
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this check exist only in builds that define
    /// JET_MODE_ASSERT.
    /// </summary>
    [Conditional("JET_MODE_ASSERT")]
    private void CheckHighlighterNotRegistered([NotNull] IHighlighter highlighter)
    {
      if (myHighlightersToShow.Contains(highlighter))
      {
        Logger.Fail("Highlighter already registered.");
      }
    }

    /// <summary>
    /// Returns the index of an entry with this start offset, or the insertion point if there is
    /// none. The list's BinarySearch returns a negative value −(i + 1) on a miss. With offsets [10,
    /// 20, 30], searching 25 yields −3, which becomes 2. For equal offsets, the new item lands
    /// before whichever match the search found.
    /// </summary>
    private int IndexForOffset(int startOffset)
    {
      int index = myHighlightersToShow.BinarySearch(
          obj =>
              {
                if (obj.Range.StartOffset != startOffset)
                {
                  return (obj.Range.StartOffset < startOffset) ? -1 : 1;
                }
                return 0;
              });
      if (index < 0)
      {
        index = -index - 1;
      }
      return index;
    }

    /// <summary>
    /// Binary-searches the list by each entry's computed Y and returns a match or insertion point,
    /// as IndexForOffset does. This is correct only while Y is nondecreasing in list order.
    /// </summary>
    private int IndexForY(float y)
    {
        int index = myHighlightersToShow.BinarySearch(hl => CalculateY(hl).CompareTo(y));
      if (index < 0)
      {
        index = -index - 1;
      }

      return index;
    }

    /// <summary>
    /// A full-width band at the top of the view, as tall as a vertical scroll bar is wide, used
    /// both for drawing the icon and for tooltip hit-testing.
    /// </summary>
    private Rectangle IndicatorRectangle
    {
      get { return new Rectangle(0, 0, ViewSizeRequested.Fire().Width, SystemInformation.VerticalScrollBarWidth); }
    }

    private void InvalidateRender()
    {
      myRender.FireIncomingDontProlongate();
    }

    /// <summary>
    /// Document edits can invalidate highlighters, so invalid ones are pruned immediately and again
    /// once the change has completed. This method does not itself schedule a redraw.
    /// </summary>
    private void OnDocumentChanged([CanBeNull] object sender, EventArgs<DocumentChange> args)
    {
      Action ensureHighlightersConsistency = () =>
        {
          // Walking backwards keeps the remaining indices stable while RemoveAt shifts later
          // entries.
          for (int i = myHighlightersToShow.Count - 1; i >= 0; i--)
          {
            IHighlighter highlighter = myHighlightersToShow[i];
            if (!highlighter.IsValid)
            {
              myHighlightersToShow.RemoveAt(i);
            }
          }
        };

      ensureHighlightersConsistency();

      PlatformObsoleteStatics.Instance.GetComponent<ChangeManager>()
          .ExecuteAfterChange(ensureHighlightersConsistency);
    }

    /// <summary>
    /// Draws nothing while the state is Unset. The Daemon state picks an icon from the highest
    /// stripe kind among all listed highlighters, valid or not. Any state or kind without an icon
    /// ends in the exception below.
    /// </summary>
    private void RenderIndicator(Graphics graphics)
    {
      if (ErrorStripeIndicatorState.Value == JetBrains.TextControl.ErrorStripeIndicatorState.Unset)
      {
        return;
      }

      Image image = null;
      switch (ErrorStripeIndicatorState.Value)
      {
        case JetBrains.TextControl.ErrorStripeIndicatorState.DaemonDisabled:
          image = _iconman.GetIcon<ErrorStripeThemedIcons.ErrorStripeOff>().CurrentGdipBitmapNotSure();
          break;
        case JetBrains.TextControl.ErrorStripeIndicatorState.DaemonPaused:
          image = _iconman.GetIcon<ErrorStripeThemedIcons.ErrorStripeInvalid>().CurrentGdipBitmapNotSure();
          break;
        case JetBrains.TextControl.ErrorStripeIndicatorState.RepaintPending:
          image = _iconman.GetIcon<ErrorStripeThemedIcons.ErrorStripeRunning>().CurrentGdipBitmapNotSure();
          break;
        case JetBrains.TextControl.ErrorStripeIndicatorState.Daemon:
          ErrorStripeKind errorStripeKind = ErrorStripeKind.None;
          foreach (IHighlighter highlighter in myHighlightersToShow)
          {
            ErrorStripeKind kind = highlighter.ErrorStripeAttributes.Kind;
            if (kind > errorStripeKind)
            {
              errorStripeKind = kind;
            }
          }

          switch (errorStripeKind)
          {
            case ErrorStripeKind.None:
              image = _iconman.GetIcon<ErrorStripeThemedIcons.ErrorStripeOK>().CurrentGdipBitmapNotSure();
              break;
            case ErrorStripeKind.Warnings:
              image = _iconman.GetIcon<ErrorStripeThemedIcons.ErrorStripeWarning>().CurrentGdipBitmapNotSure();
              break;
            case ErrorStripeKind.Errors:
              image = _iconman.GetIcon<ErrorStripeThemedIcons.ErrorStripeError>().CurrentGdipBitmapNotSure();
              break;
          }

          break;
      }

      if (image == null)
      {
        throw new InvalidOperationException(string.Format("The error stripe image is not available."));
      }

      // The icon is centred in the indicator band and scaled down if it is larger.
      graphics.DrawImage(image, Rects.AlignCenterAndDownscale(image.Size, IndicatorRectangle));
    }

    [Guard(Rgc.Invisible)]
    private void RenderNow()
    {
      // The view size is clamped to at least 1×1, since a zero-sized bitmap cannot be created.
      Size sizeView = Rects.Max(ViewSizeRequested.Fire(), new Size(1, 1));
      // A fresh cache is made for each render. It computes exact ratios while drawing, and is
      // frozen afterwards so later mouse lookups interpolate from the lines actually drawn.
      HighlighterPositionCache hpc = CreateHighlighterPositionCacheInstance();

      // A changed size needs a new bitmap; replacing the property value disposes the old
      // RenderInfo and its bitmap. At the same size, the bitmap is reused and only the cache is
      // swapped.
      if (!myRenderInfo.Value.IsSizeValid(sizeView)) // Size changed
      {
        myRenderInfo.Value = new RenderInfo(sizeView, hpc, GetMarkersSpaceRect(sizeView));
      }
      else
      {
        myRenderInfo.Value.SetNewHighlighterPositionsCache(hpc);
      }

      // Drawing runs inside a read lock because it reads highlighter ranges and document
      // coordinates.
      myRenderInfo.Value.RenderOnBackBuffer(g =>
        {
          myShellLocks.ExecuteWithReadLock(
              () => RenderNow_Highlighters(rectToRedraw: new Rectangle(Point.Empty, sizeView), graphics: g, nStripeWidth: sizeView.Width));
        });
      hpc.Freeze();
    }

    /// <summary>
    /// Draws one 2 px mark at the highlighter's Y. With a merge partner the width is split in
    /// halves. For a 16 px stripe, nWidth = 10 gives a left half at x = 3 and a right half at x =
    /// 8, each 5 px wide. An empty colour suppresses the mark.
    /// </summary>
    private void RenderNow_Highlighter(Graphics g, IHighlighter highlighter, IHighlighter mergeWith, int nStripeWidth)
    {
      Color colorHighlighter = GetHighlighterColor(highlighter);
      if (colorHighlighter == Color.Empty)
      {
        return;
      }

      // Colours are snapped to the nearest colour the target Graphics can represent.
      colorHighlighter = g.GetNearestColor(colorHighlighter);

      Color mergeWithColor = Color.Empty;
      if (mergeWith != null)
      {
        mergeWithColor = GetHighlighterColor(mergeWith);
      }

      if (mergeWithColor != Color.Empty)
      {
        mergeWithColor = g.GetNearestColor(mergeWithColor);
      }

      if (!highlighter.IsValid)
      {
        Logger.LogMessage("Paint for Invalid Highligher!");
        return;
      }

      double dY = CalculateY(highlighter);

      // Example with an odd width: nWidth = 11 gives halves of 5 px at x = 3 and x = 9, leaving
      // column 8 blank.
      int nWidth = nStripeWidth - ERROR_LINE_GAP - ERROR_LINE_GAP;
      if (mergeWithColor != Color.Empty)
      {
        using (SolidBrush brush1 = new SolidBrush(colorHighlighter))
        {
          g.FillRectangle(brush1, new Rectangle(ERROR_LINE_GAP, (int)dY, nWidth / 2, ERROR_LINE_HEIGHT));
        }

        using (SolidBrush brush2 = new SolidBrush(mergeWithColor))
        {
          g.FillRectangle(brush2, new Rectangle(ERROR_LINE_GAP + (nWidth - nWidth / 2), (int)dY, nWidth / 2, ERROR_LINE_HEIGHT));
        }
      }
      else
      {
        using (SolidBrush brush1 = new SolidBrush(colorHighlighter))
        {
          g.FillRectangle(brush1, new Rectangle(ERROR_LINE_GAP, (int)dY, nWidth, ERROR_LINE_HEIGHT));
        }
      }
    }

    private void RenderNow_Highlighters(Rectangle rectToRedraw, [NotNull] Graphics graphics, int nStripeWidth)
    {
      // A view no taller than the indicator band plus 5 px gets no marks.
      if (rectToRedraw.Height <= SystemInformation.VerticalScrollBarWidth + 5)
      {
        return;
      }

      // Only highlighters whose Y falls in the redraw rectangle are visited; maxIndex is
      // exclusive.
      int minIndex = IndexForY(rectToRedraw.Top);
      int maxIndex = IndexForY(rectToRedraw.Bottom + 1);
      // The viewport-range thumb is drawn only in internal mode with the setting on, and before
      // the marks, so the marks are painted over it.
      if (PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().IsInternalMode())
      {
        ISettingsStore store = PlatformObsoleteStatics.Instance.GetComponent<ISettingsStore>();
        IContextBoundSettingsStore contextStore = store.BindToContextTransient(ContextRange.ApplicationWide);

        if (contextStore.GetValue((ErrorStripeSettings s) => s.RenderHighlightersViewportRange))
        {
          RenderNow_Highlighters_ViewportRange(graphics, nStripeWidth);
        }
      }

      int nNextSearchIndex;
      for (int nCurrentHighlighterIndex = minIndex; nCurrentHighlighterIndex < maxIndex; nCurrentHighlighterIndex = nNextSearchIndex)
      {
        // Each pass draws the top-layer highlighter of the next DELTA group. The loop then resumes
        // at the index FindNextHighlighter reported, not at the end of the merge scan below.
        nCurrentHighlighterIndex = FindNextHighlighter(nCurrentHighlighterIndex, out nNextSearchIndex);
        IHighlighter currentHighlighter = myHighlightersToShow[nCurrentHighlighterIndex];
        double dblHighlighterY = CalculateY(currentHighlighter);
        nCurrentHighlighterIndex++;

        IHighlighter featuredHighlighter = null;
        // Scans entries less than DELTA below the chosen mark for a merge partner. A later
        // mergeable entry replaces the current partner unless the partner's kind is strictly
        // higher, so the last of the highest-kind candidates wins.
        while (nCurrentHighlighterIndex < maxIndex)
        {
          if (CalculateY(myHighlightersToShow[nCurrentHighlighterIndex]) - dblHighlighterY >= DELTA)
          {
            break;
          }

          IHighlighter h = myHighlightersToShow[nCurrentHighlighterIndex];
          if (CanMerge(h, currentHighlighter))
          {
            if (featuredHighlighter != null && featuredHighlighter.ErrorStripeAttributes.Kind > h.ErrorStripeAttributes.Kind)
            {
              nCurrentHighlighterIndex++;
              continue;
            }

            featuredHighlighter = h;
          }

          nCurrentHighlighterIndex++;
        }

        RenderNow_Highlighter(graphics, currentHighlighter, featuredHighlighter, nStripeWidth);
      }
    }

    // Extra error stripe mark that shows the range of the editor currently visible in the viewport.
    private void RenderNow_Highlighters_ViewportRange(Graphics graphics, int nStripeWidth)
    {
      // Converts a 0..1 ratio into a pixel Y inside the markers space, matching CalculateY's
      // formula.
      Func<double, int> localY = (ratio) =>
      {
        Rectangle rect = myRenderInfo.Value.MarkersSpaceRect;
        return (int) (rect.Top + myRenderInfo.Value.MarkersSpaceRect.Height * ratio);
      };
      Func<ITextControlPos, double> lineN = (pos) => myRenderInfo.Value.HighlighterPositionCache.GetScrollRatio(pos.ToDocLineColumn().Line);

      int yBegin = localY(
          lineN(myTextControl.Scrolling.ViewportRange.Value.Start));
      int yEnd = localY(
          lineN(myTextControl.Scrolling.ViewportRange.Value.End));

      // The thumb spans the full stripe width from the viewport's first line to its last.
      RenderNow_Highlighters_ViewportRange(graphics, Rectangle.FromLTRB(0, yBegin, nStripeWidth, yEnd));
    }

    /// <summary>
    /// Draws a scroll-bar thumb in the given rectangle, using the visual-styles theme when
    /// available and a classic button otherwise. If no theme handle can be opened, nothing is
    /// drawn.
    /// </summary>
    private void RenderNow_Highlighters_ViewportRange(Graphics graphics, Rectangle rectangle)
    {
      if (UxThemeDll.IsAvailable())
      {
        unsafe
        {
          void* hTheme = UxThemeDll.OpenThemeData(hwnd: (void*)(IntPtr)myTextControl.Window.Frame.RootParentHwnd.Value, pszClassList: "SCROLLBAR");
          if (hTheme == null)
          {
            return;
          }

          try
          {
            // While the HDC is held, GDI+ drawing on this Graphics is not allowed, so the HDC is
            // released in the finally block even if drawing throws.
            void* hdc = (void*)graphics.GetHdc();

            try
            {
              const int partId = 3; // SBP_THUMBBTNVERT    3     Vertical scroll bar thumb button

              RECT rect = (RECT)rectangle;
              int result = UxThemeDll.DrawThemeBackground(
                  hTheme: hTheme,
                  hdc: hdc,
                  iPartId: partId,
                  iStateId: 0,
                  pRect: &rect,
                  pClipRect: null);

              // DrawThemeBackground returns an HRESULT; negative values signal failure.
              if (result < 0)
              {
                throw new Win32Exception(result);
              }
            }
            finally
            {
              graphics.ReleaseHdc((IntPtr)hdc);
            }
          }
          finally
          {
            // The theme handle is closed whether or not drawing succeeded.
            UxThemeDll.CloseThemeData(hTheme);
          }
        }
      }
      else
      {
        ControlPaint.DrawButton(graphics, rectangle, ButtonState.Normal);
      }
    }

    /// <summary>
    /// Subclasses fill myHighlightersToShow here; they must leave it ordered by start offset,
    /// because later insertions and every search assume that order.
    /// </summary>
    protected abstract void ObtainAllHighlighters();

    /// <summary>
    /// Maps a document line to a 0..1 ratio: its text-control line divided by the text-control line
    /// of the last character. Unfrozen, each ratio is computed exactly and memoised. Frozen,
    /// unknown lines are interpolated from the lines already cached.
    /// </summary>
    protected class HighlighterPositionCache
    {
      /// <summary>
      /// The method-group delegate is stored once so each lookup reuses it instead of allocating a
      /// new one.
      /// </summary>
      [NotNull] private readonly Func<Int32<DocLine>, Double> myFCachedGetScrollRatioCoreDelegate;
      /// <summary>
      /// Built on the first frozen miss from the keys cached at that moment. Values interpolated
      /// later are cached but not added, so interpolation always uses that first set of lines.
      /// </summary>
      [CanBeNull] private List<Int32<DocLine>> myFrozenValidDocLinesSorted = null;
      private bool myIsFrozen = false;
      [NotNull] private readonly JetBrains.Util.Lazy.Lazy<Int32<TextControlLine>> myLinesCount;
      [NotNull] private readonly ErrorStripeDocumentBase myOwner;
      [NotNull] private readonly Dictionary<Int32<DocLine>, Double> myCache = new Dictionary<Int32<DocLine>, Double>();

      public HighlighterPositionCache([NotNull] ErrorStripeDocumentBase owner)
      {
        if (owner == null) throw new ArgumentNullException(nameof(owner));

        myOwner = owner;
        myFCachedGetScrollRatioCoreDelegate = this.GetScrollRatioCoreWrapper;
        // Uses the last character's offset, clamped to 0 for an empty document; evaluated at most
        // once, on first use.
        myLinesCount = Lazy.Of(() => myOwner.TextControl.Coords.FromDocOffset(Math.Max(0, myOwner.TextControl.Document.GetTextLength() - 1)).ToTextControlLineColumn().Line);
      }

      public void Freeze()
      {
        myIsFrozen = true;
      }

      public Double GetScrollRatio(Int32<DocLine> docline)
      {
        if (docline < Int32<DocLine>.O)
        {
          throw new ArgumentOutOfRangeException(nameof(docline), docline, "The document line number must be nonnegative.");
        }

        // Each line is computed once per cache; an exact hit never reaches the wrapper.
        return myCache.GetOrCreateValue(docline, myFCachedGetScrollRatioCoreDelegate);
      }

      protected virtual Double GetScrollRatioCore(Int32<DocLine> docline)
      {
        Double ratio = (double)(int)myOwner.TextControl.Coords.FromDocLineColumn(new DocumentCoords(docline, Int32<DocColumn>.O)).ToTextControlLineColumn().Line / (double)(int)myLinesCount.Value;

        ratio = ratio >= 0 ? (ratio <= 1 ? ratio : 1) : 0;

        return ratio;
      }

      private Double GetScrollRatioCoreWrapper(Int32<DocLine> docline)
      {
        Double value;
        if (!myIsFrozen)
        {
          value = this.GetScrollRatioCore(docline);
        }
        else
        {
          // A frozen cache that never computed a value, such as the constructor's placeholder,
          // maps every line to the top.
          if (myCache.IsEmpty())
          {
            return 0;
          }

          if (myFrozenValidDocLinesSorted == null)
          {
            myFrozenValidDocLinesSorted = myCache.Keys.ToList();
            myFrozenValidDocLinesSorted.Sort();
          }

          // Lines above the first known line map to 0 and lines below the last map to 1.
          if (docline < myFrozenValidDocLinesSorted.First())
          {
            return 0;
          }

          if (docline > myFrozenValidDocLinesSorted.Last())
          {
            return 1;
          }

          BinarySearchResult<Int32<DocLine>> bsr = myFrozenValidDocLinesSorted.BinarySearchEx(docline);
          Int32<DocLine> keyBefore = (Int32<DocLine>)bsr.NearestItemNotAboveTarget;
          Int32<DocLine> keyAfter = (Int32<DocLine>)bsr.NearestItemNotBelowTarget;
          Double valueBefore = myCache[keyBefore];
          Double valueAfter = myCache[keyAfter];
          value = valueBefore + ((valueAfter - valueBefore) * (int)(docline - keyBefore) / (int)(keyAfter - keyBefore));
        }

        // Any value outside [0, 1] throws here instead of being cached.
        if (value < 0 || value > 1)
        {
          InvalidOperationException ex = new InvalidOperationException("The scroll range ratio must be in the [0..1] range.");

          throw ex;
        }

        return value;
      }
    }

    /// <summary>
    /// Owns one 32-bit top-down DIB section used as the back buffer, plus the position cache and
    /// markers rectangle used to draw into it. Disposing it deletes the bitmap.
    /// </summary>
    protected class RenderInfo : IDisposable
    {
      [NotNull] private readonly SingleDisposable myDisposeBackBuffer = new SingleDisposable();
      /// <summary>
      /// Null when bitmap creation failed or after disposal.
      /// </summary>
      private unsafe void* myHBitmapBackBuffer;
      [NotNull] private HighlighterPositionCache myHighlighterPositionCache;
      private Size mySizeBackBuffer;
      public readonly Rectangle MarkersSpaceRect;

      public RenderInfo(Size sizeBackBuffer, [NotNull] HighlighterPositionCache highlighterPositionCache, Rectangle rectMarkersSpace)
      {
        if (highlighterPositionCache == null) throw new ArgumentNullException(nameof(highlighterPositionCache));

        // A size that is not normalized is logged and replaced by 1×1, so a bitmap can still be
        // created.
        if (!sizeBackBuffer.IsNormalized())
        {
          InvalidOperationException ex = new InvalidOperationException("The size must be normalized.");
          Logger.LogException(ex);
          sizeBackBuffer = new Size(1, 1);
        }

        this.mySizeBackBuffer = sizeBackBuffer;
        this.myHighlighterPositionCache = highlighterPositionCache;
        this.MarkersSpaceRect = rectMarkersSpace;

        this.Init_CreateBackBuffer(sizeBackBuffer);
      }

      [NotNull]
      public HighlighterPositionCache HighlighterPositionCache
      {
        get { return myHighlighterPositionCache; }
      }

      // Returns true if and only if the back buffer size matches the specified control size.
      public bool IsSizeValid(Size sizeViewActual)
      {
        return sizeViewActual == mySizeBackBuffer;
      }

      /// <summary>
      /// Selects the back buffer into a memory DC compatible with the target and AlphaBlends it
      /// stretched to the view size with per-pixel alpha. Areas cleared to transparent show what
      /// lies beneath. The brackets undo each step when the using block ends. Returns false when
      /// the sizes differ, which makes the caller schedule a redraw.
      /// </summary>
      public unsafe bool Paint(Graphics graphics, Size sizeViewActual)
      {
        using (ObsoleteLifetimeAndDefinitionAtTheSameTime lifetimeDefinition = (ObsoleteLifetimeAndDefinitionAtTheSameTime)JetBrains.DataFlow.Lifetimes.Define(EternalLifetime.Instance))
        {
          void* hdcScreen = null;
          lifetimeDefinition.AddBracket(
              () => { hdcScreen = (void*)graphics.GetHdc(); },
              () => { graphics.ReleaseHdc((IntPtr)hdcScreen); }
              );

          void* hdcBuffer = null;
          lifetimeDefinition.AddBracket(
              () => { hdcBuffer = Gdi32Dll.CreateCompatibleDC(hdcScreen); },
              () => { Gdi32Dll.DeleteDC(hdcBuffer); }
              );

          void* hbmpOld = null;
          lifetimeDefinition.AddBracket(
              () => { hbmpOld = Gdi32Dll.SelectObject(hdcBuffer, myHBitmapBackBuffer); },
              () => { Gdi32Dll.SelectObject(hdcBuffer, hbmpOld); }
              );

          MsImg32Dll.AlphaBlend(hdcScreen, 0, 0, sizeViewActual.Width, sizeViewActual.Height,
              hdcBuffer, 0, 0, mySizeBackBuffer.Width, mySizeBackBuffer.Height, BLENDFUNCTION.GetPerPixelBlender());
        }

        return mySizeBackBuffer == sizeViewActual;
      }

      /// <summary>
      /// Wraps the back-buffer bitmap in a Graphics on a memory DC, clears it to transparent and
      /// hands it to the callback. Everything drawn before is erased on each call.
      /// </summary>
      public unsafe void RenderOnBackBuffer([NotNull] Action<Graphics> FRender)
      {
        int hr;
        using (ObsoleteLifetimeAndDefinitionAtTheSameTime lifetimeDefinition = (ObsoleteLifetimeAndDefinitionAtTheSameTime)JetBrains.DataFlow.Lifetimes.Define(EternalLifetime.Instance))
        {
          void* hdcScreen = null;
          lifetimeDefinition.AddBracket(
              () => { hdcScreen = Gdi32Dll.CreateDCW("DISPLAY", null, null, null); },
              () => { Gdi32Dll.DeleteDC(hdcScreen); }
              );

          void* hdcBack = null;
          lifetimeDefinition.AddBracket(
              () => { hdcBack = Gdi32Dll.CreateCompatibleDC(hdcScreen); },
              () => { Gdi32Dll.DeleteDC(hdcBack); }
              );

          void* hbmpBackOld = null;
          lifetimeDefinition.AddBracket(
              () => { hbmpBackOld = Gdi32Dll.SelectObject(hdcBack, myHBitmapBackBuffer); },
              () => { Gdi32Dll.SelectObject(hdcBack, hbmpBackOld); }
              );

          // A nonzero last-error value is only logged; drawing continues.
          if ((hr = Marshal.GetLastWin32Error()) != 0)
          {
            Logger.LogMessage(LoggingLevel.INFO, "Could not select the back bmp: {0:X8}.", hr);
          }

          using (Graphics dcRemade = Graphics.FromHdc((IntPtr)hdcBack))
          {
            dcRemade.Clear(Color.Transparent);
            FRender(dcRemade);
          }
        }
      }

      // Scale Y from the original buffer height to the specified height
      public int ScaleY(int yViewActual, Size sizeViewActual)
      {
        // Scales a view Y into back-buffer space. With a 400 px buffer and a 200 px view, y = 50
        // becomes 100.
        return (int)Math.Round((double)yViewActual * mySizeBackBuffer.Height / sizeViewActual.Height);
      }

      public void SetNewHighlighterPositionsCache([NotNull] HighlighterPositionCache value)
      {
        if (value == null) throw new ArgumentNullException(nameof(value));

        // Used when the size is unchanged, so the bitmap is kept and only the position mapping
        // changes.
        myHighlighterPositionCache = value;
      }

      /// <summary>
      /// The negative height makes a top-down DIB, so row 0 is the top, as in GDI+ coordinates. The
      /// 32 bits per pixel give the alpha channel AlphaBlend's per-pixel mode reads. On failure the
      /// handle stays null and the size field keeps the constructor's value.
      /// </summary>
      private unsafe void Init_CreateBackBuffer(Size sizeBackBuffer)
      {
        BITMAPINFO bi = new BITMAPINFO();
        bi.bmiColors = null;
        bi.bmiHeader.biSize = (UInt32) Marshal.SizeOf(bi.bmiHeader);
        bi.bmiHeader.biWidth = sizeBackBuffer.Width;
        bi.bmiHeader.biHeight = -sizeBackBuffer.Height;
        bi.bmiHeader.biPlanes = 1;
        bi.bmiHeader.biBitCount = 32;
        bi.bmiHeader.biCompression = 0; // BI_RGB

        void* bitsBack = null;
        void* hbmpBack;

        void* hdcScreen = null;
        // The temporary display DC is needed only to create the DIB section and is deleted
        // straight after.
        using (JetBrains.DataFlow.Disposable.CreateBracket(() => { hdcScreen = Gdi32Dll.CreateDCW("DISPLAY", null, null, null); },
            () => { Gdi32Dll.DeleteDC(hdcScreen); }))
        {
          hbmpBack = Gdi32Dll.CreateDIBSection(hdcScreen, &bi, 0 /* DIB_RGB_COLORS */, &bitsBack, null, 0);
        }

        if (hbmpBack == null)
        {
          Logger.LogMessage(LoggingLevel.VERBOSE, "Could not create the back bmp: {0:X8}.", Marshal.GetLastWin32Error());
          return;
        }

        // The size and handle are stored through the bracket, so Dispose deletes exactly this
        // bitmap and clears the handle.
        myDisposeBackBuffer.PutBracket(
            () => { this.mySizeBackBuffer = sizeBackBuffer; myHBitmapBackBuffer = hbmpBack; },
            () =>
            {
              Gdi32Dll.DeleteObject(hbmpBack);
              myHBitmapBackBuffer = null;
            }
            );
      }

      /// <summary>
      /// Explicit implementation; the owning property's DisposeEachValue reaches it when this
      /// RenderInfo is replaced or the lifetime ends.
      /// </summary>
      void IDisposable.Dispose()
      {
        this.myDisposeBackBuffer.Dispose();
      }
    }
  }
}
