/*
 * Draws an error stripe margin next to a Visual Studio editor view. It has a round or square
 * status indicator at the top and a column of clickable coloured markers below it, one for each
 * visible highlighter, placed by line. The constructor builds a shared glare brush and a grouping
 * event that batches repaint requests. It then adds one margin per configured dock side and
 * subscribes to markup and text-buffer changes. Every change fires the grouping event. When the
 * event's delay passes, ShowMarkers rebuilds the marker canvas and writes the worst highlighter
 * kind into a shared property. That property drives the indicator colours and the tooltip.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.Application;
using JetBrains.TextControl;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Editor;
using JetBrains.Util.Special;
using AnchorStyles = System.Windows.Forms.AnchorStyles;

namespace JetBrains.VsIntegration.DevTen.TextControl.Marginal
{
  /// <summary>
  /// Owns one editor view's error stripe for as long as that text control lives; every subscription
  /// is tied to myLifetime or to a per-view lifetime passed in by the margin.
  /// </summary>
  internal class VsWpfErrorStripeDevTen
  {
    /// <summary>
    /// The text control's unguarded disposables lifetime; markup, buffer and margin subscriptions
    /// end with it.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly VsTextControlDevTen VsTextControl;

    /// <summary>Creates a new instance of <see cref="VsWpfErrorStripeDevTen" />.</summary>
    /// <param name="textcontrol">The text control.</param>
    /// <exception cref="System.ArgumentNullException">if <paramref name="textcontrol"/> is null.</exception>
    public VsWpfErrorStripeDevTen([NotNull] VsTextControlDevTen textcontrol, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService, IShellLocks locks, IApplicationDescriptor applicationDescriptor, IDocumentMarkupManager documentMarkupManager, IHighlighterCustomization highlighterCustomization)
    {
      // Checked first because the lifetime and every later step are read from the text control.
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      VsTextControl = textcontrol;
      myLifetime = VsTextControl.DisposablesUnguarded;

      // Created once and frozen so that every marker built in ShowMarkers can share this glare
      // overlay instead of making a new brush per marker.
      myBrushHighlighterMarkGlare = new LinearGradientBrush
        {
          MappingMode = BrushMappingMode.RelativeToBoundingBox,
          StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
          GradientStops = {
            new GradientStop(Colors.Transparent, 0), new GradientStop(Color.FromArgb(128, 255, 255, 255), 0.2),
            new GradientStop(Colors.Transparent, 0.85), new GradientStop(Color.FromArgb(40, 0, 0, 0), 1)
          }
        }.With(brush => brush.Freeze());

      // Must exist before the two Init calls below, because both the margin views and the change
      // handlers fire or listen to this event. Requests are grouped over DurationRecalcStripes
      // (0.3 s) before the outgoing side fires.
      myNeedsRepaint = locks.CreateGroupingEvent(myLifetime, "ErrorStripeNeedsRepaint." + VsTextControl, DurationRecalcStripes.TimeSpan, null);
      // Registers the margins; a view is built through CreateView with its own lifetime.
      InitTextControlMargin(vsEditorAdaptersFactoryService, applicationDescriptor, locks, highlighterCustomization);
      // Runs after the margin is registered; until myMarkup is set here, ShowMarkers returns an
      // empty rectangle.
      InitNeedsRepaint(documentMarkupManager);
    }

    /// <summary>
    /// Margin identifier built from the product name, so each product gets its own margin id.
    /// </summary>
    public static string GetMarginId(IApplicationDescriptor applicationDescriptor)
    {
      return "JetErrorStripe." + applicationDescriptor.ProductName;
    }

    /// <summary>
    /// Adds three stacked icon rectangles to the indicator grid and makes each fade between opacity
    /// 0 and 1 as its bound flag changes.
    /// </summary>
    private static void CreateStatusIndicator_Icons([NotNull] Panel container, [NotNull] IProperty<bool> propIsDisabled, [NotNull] IProperty<bool> propIsPaused, [NotNull] IProperty<bool> propIsBusy)
    {
      if (container == null) throw new ArgumentNullException("container");
      if (propIsDisabled == null) throw new ArgumentNullException("propIsDisabled");
      if (propIsPaused == null) throw new ArgumentNullException("propIsPaused");
      if (propIsBusy == null) throw new ArgumentNullException("propIsBusy");

      // Shared fill and outline for all three icons; the pen width is given in the same coordinate
      // space as the geometry points below.
      SolidColorBrush brushFill = SystemColors.ControlLightLightBrush;
      Pen pen = new Pen (SystemColors.ControlDarkDarkBrush, 77);

      // Two closed bands that cross each other, drawn in a coordinate box of about 100 to 900 on
      // each axis.
      var geovis_disabled = new GeometryGroup();
      geovis_disabled.Children.Add(new PathGeometry(new[] {new PathFigure(new Point(100, 150), new[] {new LineSegment(new Point(150, 100), true), new LineSegment(new Point(900, 850), true), new LineSegment(new Point(850, 900), true)}, true)}));
      geovis_disabled.Children.Add(new PathGeometry(new[] {new PathFigure(new Point(100, 850), new[] {new LineSegment(new Point(150, 900), true), new LineSegment(new Point(900, 150), true), new LineSegment(new Point(850, 100), true)}, true)}));
      var icon_disabled = new Rectangle { Margin = new Thickness(2), Opacity = 1, Fill = geovis_disabled.MakeGeometryBrush(brushFill, pen) };
      container.Children.Add(icon_disabled);

      // A single closed triangle with its tip at the middle of the right side.
      var geovis_paused =
        new PathGeometry(new[] {new PathFigure(new Point(150, 100), new[] {new LineSegment(new Point(850, 500), true), new LineSegment(new Point(150, 900), true)}, true)});
      var icon_paused = new Rectangle { Margin = new Thickness(2), Opacity = 1, Fill = geovis_paused.MakeGeometryBrush(brushFill, pen) };
      container.Children.Add(icon_paused);

      // Two upright bars, each 300 wide and 800 tall, at x = 100 and x = 600.
      var geovis_busy = new GeometryGroup();
      // Builds a closed four-corner figure from its top-left point using the fixed bar size.
      Func<Point, PathGeometry> CreateRectangle = ptStart =>
        new PathGeometry(new[] {new PathFigure(ptStart, new[] {new LineSegment(ptStart + new Vector(300, 0), true), new LineSegment(ptStart + new Vector(300, 800), true), new LineSegment(ptStart + new Vector(0, 800), true)}, true)});
      geovis_busy.Children.Add(CreateRectangle(new Point(100, 100)));
      geovis_busy.Children.Add(CreateRectangle(new Point(600, 100)));
      var icon_busy = new Rectangle { Margin = new Thickness(2), Opacity = 1, Fill = geovis_busy.MakeGeometryBrush(brushFill, pen) };
      container.Children.Add(icon_busy);

      // On each new value, fades the host to opacity 1 when true and to 0 when false over
      // DurationIcons (0.1 s).
      Action<IProperty<bool>, FrameworkElement> ConnectPropToPause = (prop, host) => prop.Change.Advise_HasNew(args =>
        host.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(args.New ? 1 : 0, DurationIcons)));
      ConnectPropToPause(propIsBusy, icon_paused);
      ConnectPropToPause(propIsDisabled, icon_disabled);
      ConnectPropToPause(propIsPaused, icon_busy);
    }
    
    /// <summary>
    /// Builds the indicator grid and derives all its display flags from one composite state, so
    /// that each visual reacts to that single value.
    /// </summary>
    [NotNull]
    private FrameworkElement CreateStatusIndicator([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var txtToolTip = new TextBlock();
      var indicator = new Grid { ToolTip = txtToolTip };

      // Local properties that live only as long as this view's lifetime; they carry the derived
      // state to the visuals.
      var propShouldBeVisible = new Property<bool>(lifetime, "StatusIndicator.ShouldBeVisible", true);
      var propOpacity = new Property<double>(lifetime, "StatusIndicator.Opacity", 1);
      var propIsDisabled = new Property<bool>(lifetime, "StatusIndicator.IsDisabled", false);
      var propIsPaused = new Property<bool>(lifetime, "StatusIndicator.IsPaused", false);
      var propIsBusy = new Property<bool>(lifetime, "StatusIndicator.IsBusy", false);
      // Starts as DaemonDisabled until the binding below pushes the real state.
      var propCompositeState = new Property<ErrorStripeIndicatorState>(lifetime, "StatusIndicator.CompositeState", ErrorStripeIndicatorState.DaemonDisabled);

      // Merges the control's indicator state with whether a repaint is still waiting. Example:
      // state Daemon while the grouping event is waiting gives RepaintPending, and any other state
      // passes through unchanged.
      PropertyBinding.Create2(lifetime, VsTextControl.ErrorStripeIndicatorState, myNeedsRepaint.CreateIsWaitingProperty(), //
        propCompositeState, (state, isWaiting) => state == ErrorStripeIndicatorState.Daemon && isWaiting ? ErrorStripeIndicatorState.RepaintPending : state);

      // The indicator is collapsed only for Unset.
      propCompositeState.FlowInto(lifetime, propShouldBeVisible, state => state != ErrorStripeIndicatorState.Unset);
      // The colour block is fully opaque for Daemon, hidden for Unset, and half visible (0.5) for
      // every other state.
      propCompositeState.FlowInto(lifetime
        , propOpacity, state => state == ErrorStripeIndicatorState.Daemon ? 1 : state == ErrorStripeIndicatorState.Unset ? 0 : 0.5);
      propCompositeState.FlowInto(lifetime, propIsDisabled, state => state == ErrorStripeIndicatorState.DaemonDisabled);
      propCompositeState.FlowInto(lifetime, propIsPaused, state => state == ErrorStripeIndicatorState.DaemonPaused);
      propCompositeState.FlowInto(lifetime, propIsBusy, state => state == ErrorStripeIndicatorState.RepaintPending);

      // Added to the grid before the icons, so the icons draw on top of it.
      FrameworkElement colorblock = CreateStatusIndicator_ColorBlock(lifetime, indicator);

      // Collapsed rather than Hidden, so the indicator gives up its layout space.
      propShouldBeVisible.Change.Advise_HasNew(args => indicator.Visibility = args.New ? Visibility.Visible : Visibility.Collapsed);
      propOpacity.Change.Advise_HasNew(args =>
        colorblock.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(args.New, DurationColorBlockOpacity)));

      CreateStatusIndicator_Icons(indicator, propIsDisabled, propIsPaused, propIsBusy);

      CreateStatusIndicator_Tooltip(lifetime, txtToolTip, propCompositeState);

      return indicator;
    }

    /// <summary>
    /// Global switch read each time an indicator is built; a change affects only views created
    /// later.
    /// </summary>
    public static bool OptionIndicatorIsRoundNotSquare = true;
    [NotNull]
    private FrameworkElement CreateStatusIndicator_ColorBlock([NotNull] Lifetime disView, [NotNull] Panel container)
    {
      // Both variants add their visual to the container themselves and return it, so the caller
      // only animates its opacity.
      if (OptionIndicatorIsRoundNotSquare)
        return CreateStatusIndicator_ColorBlock_Round(disView, container);
      return CreateStatusIndicator_ColorBlock_Square(disView, container);
    }

    /// <summary>
    /// Two stacked ellipses: a filled ellipse whose colours follow the error kind, under a fixed
    /// radial shading overlay.
    /// </summary>
    [NotNull]
    private FrameworkElement CreateStatusIndicator_ColorBlock_Round([NotNull] Lifetime disView, [NotNull] Panel container)
    {
      if (disView == null) throw new ArgumentNullException("disView");
      if (container == null) throw new ArgumentNullException("container");

      var propBorderColor = new Property<Color>("StatusIndicator.BorderColor", SystemColors.ControlDarkColor);
      var propBackColor = new Property<Color>("StatusIndicator.BackColor", SystemColors.ControlColor);

      // Ties the two properties to the view lifetime, because they are created without one.
      disView.Add(propBorderColor, propBackColor);

      // Only the three listed kinds are mapped, so any other ErrorStripeKind value would make the
      // lookups below throw KeyNotFoundException.
      var mapErrorStateToBorderColor = new Dictionary<ErrorStripeKind, Color>
      {
        {ErrorStripeKind.Errors, Color.FromRgb(0xD1, 0x3D, 0x15) },
        {ErrorStripeKind.None, Color.FromRgb(0x28, 0xD1, 0x17)},
        {ErrorStripeKind.Warnings, Color.FromRgb(0xEC, 0xD0, 0x06)}
      };
      var mapErrorStateToBackColor = new Dictionary<ErrorStripeKind, Color>
      {
        {ErrorStripeKind.Errors, Color.FromRgb(0xFE, 0x6C, 0x3E)},
        {ErrorStripeKind.None, Color.FromRgb(0x4B, 0xFE, 0x4B)},
        {ErrorStripeKind.Warnings, Color.FromRgb(0xf7, 0xef, 0x20)}
      };
      // Recomputes the border and back colours whenever ShowMarkers stores a new worst kind.
      myErrorStripeErrorStatus.FlowInto(disView, propBorderColor, kind => mapErrorStateToBorderColor[kind]);
      myErrorStripeErrorStatus.FlowInto(disView, propBackColor, kind => mapErrorStateToBackColor[kind]);

      // The negative margin lets the ellipse grow one unit past the indicator place on each side.
      var grid = new Grid {Margin = new Thickness(-1)};

      var brushBorder = new SolidColorBrush(SystemColors.ControlColor);
      var brushBack = new SolidColorBrush(SystemColors.ControlColor);

      grid.Children.Add(
        new Ellipse
        {
          Fill = brushBack, Stroke = brushBorder, StrokeThickness = 1, Opacity=1
        });
      container.Children.Add(grid);

      // On each new colour, animates the brush's Color over DurationColors (0.3 s) rather than
      // swapping it at once.
      Action<IProperty<Color>, Animatable> ConnectPropToPause = (prop, host) => 
        prop.Change.Advise_HasNew(args => host.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(args.New, DurationColors)));
      ConnectPropToPause(propBorderColor, brushBorder);
      ConnectPropToPause(propBackColor, brushBack);

      // Overlay drawn above the coloured ellipse; it has a transparent stroke and a gradient
      // origin offset toward the top-left corner.
      grid.Children.Add(
        new Ellipse
        {
          Fill = new RadialGradientBrush
            {
              Center = new Point(0.5, 0.5),
              RadiusX = 1,
              RadiusY = 1,
              GradientOrigin = new Point(0.3, 0.3),
              GradientStops =
                {
                  new GradientStop(Colors.White, 0),
                  new GradientStop(Colors.Transparent, 0.15),
                  new GradientStop(Color.FromArgb(128,0,0,0), 1),
                }
            },
          StrokeThickness = 1,
          Stroke = Brushes.Transparent,
        });

      return grid;
    }

    /// <summary>
    /// Square variant: a bordered box with a diagonal gradient whose two end colours and border
    /// colour each follow the error kind.
    /// </summary>
    [NotNull]
    private FrameworkElement CreateStatusIndicator_ColorBlock_Square([NotNull] Lifetime disView, [NotNull] Panel container)
    {
      if (disView == null) throw new ArgumentNullException("disView");
      if (container == null) throw new ArgumentNullException("container");

      var propBorderColor     = new Property<Color>("StatusIndicator.BorderColor"       , SystemColors.ControlColor);
      var propBackColorTopLeft= new Property<Color>("StatusIndicator.BackColorTopLeft"  , SystemColors.ControlColor);
      var propBackColorBottomRight= new Property<Color>("StatusIndicator.BackColorBottomRight", SystemColors.ControlColor);

      // As in the round variant, these lifetime-less properties are bound to the view lifetime
      // here.
      disView.Add(propBorderColor, propBackColorTopLeft, propBackColorBottomRight);

      var mapErrorStateToBorderColor  = new Dictionary<ErrorStripeKind, Color>
      {
        {ErrorStripeKind.Errors  , Color.FromRgb(0xA6, 0x38, 0x04) },
        {ErrorStripeKind.None    , Color.FromRgb(0x26, 0x91, 0x26) },
        {ErrorStripeKind.Warnings, Color.FromRgb(0x98, 0x84, 0x34) }
      };
      var mapErrorStateToBackColorTopLeft  = new Dictionary<ErrorStripeKind, Color>
      {
        {ErrorStripeKind.Errors  , Color.FromRgb(0xD1, 0x3D, 0x15) },
        {ErrorStripeKind.None    , Color.FromRgb(0x28, 0xD1, 0x17) },
        {ErrorStripeKind.Warnings, Color.FromRgb(0xEC, 0xD0, 0x06) }
      };
      var mapErrorStateToBackColorBottomRight  = new Dictionary<ErrorStripeKind, Color>
      {
        {ErrorStripeKind.Errors  , Color.FromRgb(0xFE, 0x6C, 0x3E)},
        {ErrorStripeKind.None    , Color.FromRgb(0x4B, 0xFE, 0x4B)},
        {ErrorStripeKind.Warnings, Color.FromRgb(0xf7, 0xef, 0x20)}
      };

      myErrorStripeErrorStatus.FlowInto(disView, propBorderColor, kind => mapErrorStateToBorderColor[kind]);
      myErrorStripeErrorStatus.FlowInto(disView, propBackColorTopLeft, kind => mapErrorStateToBackColorTopLeft[kind]);
      myErrorStripeErrorStatus.FlowInto(disView, propBackColorBottomRight, kind => mapErrorStateToBackColorBottomRight[kind]);

      // The stops are kept in locals so their Color can be animated one by one after the brush is
      // built.
      var gsBackTopLeft = new GradientStop(SystemColors.ControlColor, 0);
      var gsBackBottomRight = new GradientStop(SystemColors.ControlColor, 1);
      var brushBorder = new SolidColorBrush(SystemColors.ControlColor);
      var border = new Border
      {
        Background = new LinearGradientBrush
          {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            GradientStops = { gsBackTopLeft, gsBackBottomRight }
          },
        BorderThickness = new Thickness(1),
        BorderBrush = brushBorder,
        Opacity = 1
      };

      container.Children.Add(border);

      // Same animation as the round variant, but the target dependency property is passed in,
      // because gradient stops and brushes expose different Color properties.
      Action<IProperty<Color>, Animatable, DependencyProperty> ConnectPropToAnimatable = (prop, host, dprop) => 
        prop.Change.Advise_HasNew(args => host.BeginAnimation(dprop, new ColorAnimation(args.New, DurationColors)));
      ConnectPropToAnimatable(propBorderColor, brushBorder, SolidColorBrush.ColorProperty);
      ConnectPropToAnimatable(propBackColorTopLeft, gsBackTopLeft, GradientStop.ColorProperty);
      ConnectPropToAnimatable(propBackColorBottomRight, gsBackBottomRight, GradientStop.ColorProperty);

      return border;
    }

    /// <summary>
    /// Keeps the tooltip text in step with the composite state. The error-kind text is used only
    /// once analysis has finished.
    /// </summary>
    private void CreateStatusIndicator_Tooltip([NotNull] Lifetime lifetime, [NotNull] TextBlock txtToolTip, [NotNull] IProperty<ErrorStripeIndicatorState> propCompositeState)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (txtToolTip == null) throw new ArgumentNullException("txtToolTip");
      if (propCompositeState == null) throw new ArgumentNullException("propCompositeState");

      // The initial text is replaced as soon as the binding below computes a value.
      var propToolTipText = new Property<string>("ErrorStripe.IndicatorTooltipText", "Hello!");
      lifetime.Add(propToolTipText);
      var mapStateToTipText = new Dictionary<ErrorStripeIndicatorState, string>
      {
        {ErrorStripeIndicatorState.Unset, "Analysis unavailable."},
        {ErrorStripeIndicatorState.DaemonPaused, "Analysis will begin shortly."},
        {ErrorStripeIndicatorState.DaemonDisabled, "Analysis unavailable."},
        {ErrorStripeIndicatorState.Daemon, "Analysis completed."},
        {ErrorStripeIndicatorState.RepaintPending, "Analysis in progress…"},
      };
      var mapErrorStatusToTipText = new Dictionary<ErrorStripeKind, string>
      {
        {ErrorStripeKind.Errors  , "There are errors."},
        {ErrorStripeKind.None    , "There are no errors or warnings."},
        {ErrorStripeKind.Warnings, "There are warnings."}
      };
      // Example: Daemon with Warnings gives "There are warnings.", and RepaintPending gives
      // "Analysis in progress…" whatever the error kind is.
      PropertyBinding.Create2(lifetime, propCompositeState, myErrorStripeErrorStatus, propToolTipText,
        (state, errstatus) => state == ErrorStripeIndicatorState.Daemon ? mapErrorStatusToTipText[errstatus] : mapStateToTipText[state]);
      propToolTipText.Change.Advise_HasNew(args => txtToolTip.Text = args.New);
    }

    /// <summary>
    /// Animation and grouping durations shared by every view built by this class.
    /// </summary>
    private static readonly Duration DurationColorBlockOpacity = new Duration(TimeSpan.FromSeconds(0.3));
    private static readonly Duration DurationColors = new Duration(TimeSpan.FromSeconds(0.3));
    private static readonly Duration DurationIcons = new Duration(TimeSpan.FromSeconds(0.1));
    private static readonly Duration DurationRecalcStripes = new Duration(TimeSpan.FromSeconds(0.3));
    private static readonly Duration DurationStripeShowHide = new Duration(TimeSpan.FromSeconds(0.1));
    /// <summary>
    /// The stripe matches the system scroll bar width; it is read once per process.
    /// </summary>
    private static readonly double ErrorStripeWidth = SystemParameters.ScrollWidth;

    /// <summary>
    /// Builds one margin view. The stripe's width animates open when the view lifetime starts and
    /// closed when it ends.
    /// </summary>
    [NotNull]
    private FrameworkElement CreateView(Lifetime lifetime, IShellLocks locks, IHighlighterCustomization highlighterCustomization)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // When Visual Studio is already shut down, a bare rectangle is returned and no subscriptions
      // are made.
      if (VsTextControl.IsVsDead)
        return new Rectangle();
      
      var dockStripeRoot = new DockPanel();
      // Starts at width 0 so that the opening animation can widen it.
      var root = new Border {Width = 0};

      var durationShowHide = DurationStripeShowHide;
      // On open, the content is attached and the width is animated up to ErrorStripeWidth. A
      // repaint is then requested both after the show duration and when the animation completes,
      // so the markers are measured at the final size.
      lifetime.AddBracket(delegate
        {
          root.Child = dockStripeRoot;
          var da = new DoubleAnimation(ErrorStripeWidth, durationShowHide);
          root.BeginAnimation(FrameworkElement.WidthProperty, da);
          locks.QueueAt(lifetime, "RepaintErrorStripe", durationShowHide.TimeSpan, myNeedsRepaint.FireIncomingDontProlongate);
          da.Completed += ((s, e) => myNeedsRepaint.FireIncomingDontProlongate());
        },
        delegate
        {
          // On close, the width is animated to 0 and the content is then replaced by an empty
          // rectangle. This happens on animation completion, and also through a queued call after
          // the same delay, in case the completion handler does not run.
          var da = new DoubleAnimation(0, durationShowHide);
          root.BeginAnimation(FrameworkElement.WidthProperty, da);
          da.Completed += ((s, e) => root.Child = new Rectangle());
          locks.QueueAt(lifetime, "HideErrorStripe", durationShowHide.TimeSpan,
            () => root.Child = new Rectangle());
        });
      
      // Any resize changes the stripe height that marker positions depend on, so it requests a
      // repaint.
      dockStripeRoot.SizeChanged += (_, __) => myNeedsRepaint.FireIncomingDontProlongate();
    
      // we have two parts: top part with indicator and all others

      dockStripeRoot.Children.Add(CreateView_IndicatorPlace(lifetime).Dock(Dock.Top));
      dockStripeRoot.Children.Add(CreateView_MarkersPlace(lifetime, locks, highlighterCustomization));

      return root;
    }

    /// <summary>
    /// Holds the indicator and keeps it square: after each layout pass its height is set to its
    /// current width.
    /// </summary>
    private Border CreateView_IndicatorPlace(Lifetime lifetime)
    {
      var place = new Border {Margin = new Thickness(2)};
      // Runs on every layout update, so the height follows width changes.
      place.LayoutUpdated += (_, __) => place.Height = place.ActualWidth;

      FrameworkElement indicator = CreateStatusIndicator(lifetime);
      indicator.HorizontalAlignment = HorizontalAlignment.Stretch;
      indicator.VerticalAlignment = VerticalAlignment.Stretch;
      place.Child = indicator;
      return place;
    }

    /// <summary>
    /// Holds the marker canvas and swaps in a freshly built canvas each time the grouping event's
    /// outgoing side fires.
    /// </summary>
    private UIElement CreateView_MarkersPlace(Lifetime lifetime, IShellLocks locks, IHighlighterCustomization highlighterCustomization)
    {
      var grid = new Grid {Margin = new Thickness(3)};

      // Starts with an empty rectangle, which the first repaint replaces.
      var propMarkersView = new Property<FrameworkElement>(lifetime, "MarkersView", new Rectangle());

      // Measures the grid at the moment of the repaint, so the canvas matches the space available
      // then.
      myNeedsRepaint.Outgoing.Advise(lifetime, () =>
        propMarkersView.Value = ShowMarkers(lifetime, new Size(grid.ActualWidth, grid.ActualHeight), locks, highlighterCustomization));

      // Requests the first repaint straight away, so the markers appear without waiting for an
      // edit.
      myNeedsRepaint.Incoming.Fire();

      var durMarkersShow = new Duration(TimeSpan.FromSeconds(0.1)); 
      var durMarkersHide = new Duration(TimeSpan.FromSeconds(0.3)); 
      // Each new canvas gets its own lifetime, which ends when the next canvas replaces it. The
      // new canvas fades in over 0.1 s while the old one fades out over 0.3 s, so the two briefly
      // overlap.
      propMarkersView.ForEachValue_NotNull(lifetime, (lifetimeMarkers, markers) =>
        lifetimeMarkers.AddBracket(
          delegate
          {
            markers.Opacity = 0;
            markers.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, durMarkersShow));
            grid.Children.Add(markers);
          },
          delegate
          {
            // The old canvas is removed from the grid only after its 0.3 s fade, through a call
            // queued on the view lifetime.
            var da = new DoubleAnimation(0, durMarkersHide);
            markers.BeginAnimation(UIElement.OpacityProperty, da);
            locks.QueueAt(lifetime, "RemoveOldStripeMarks", durMarkersHide.TimeSpan,
              () => grid.Children.Remove(markers));
          }));

      return grid;
    }

    /// <summary>
    /// Connects the document's markup and its visual text buffer to the grouping event, so every
    /// highlighter or text change leads to a batched repaint.
    /// </summary>
    private void InitNeedsRepaint(IDocumentMarkupManager documentMarkupManager)
    {
      // Stores the markup model for this document; ShowMarkers reads it under the read lock.
      myMarkup.SetValue(myLifetime, documentMarkupManager.GetMarkupModel(VsTextControl.Document));

      Action<DocumentMarkupModifiedEventArgs> FHighlightersChanged = _ => myNeedsRepaint.FireIncomingDontProlongate();
      // Subscribes to each non-null markup value and unsubscribes when that value is replaced or
      // the control's lifetime ends.
      myMarkup.ForEachValue_NotNull(myLifetime, (lifetimeMarkup, markup) => lifetimeMarkup.AddBracket(
        () => markup.Changed += FHighlightersChanged,
        () => markup.Changed -= FHighlightersChanged));

      EventHandler<TextContentChangedEventArgs> FBufferChanged = (_, __) => myNeedsRepaint.FireIncomingDontProlongate();
      // Listens to the view's visual buffer rather than the document, so any change to the visual
      // buffer also triggers a repaint.
      ITextBuffer visualbuffer = VsTextControl.VsTextView.TextViewModel.VisualBuffer;
      myLifetime.AddBracket(() => visualbuffer.Changed += FBufferChanged, () => visualbuffer.Changed -= FBufferChanged);
    }
    /// <summary>
    /// Adds one margin for each side named in the error stripe style's location flags. Both Left
    /// and Right give two margins, and neither gives none.
    /// </summary>
    private void InitTextControlMargin(IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService, IApplicationDescriptor applicationDescriptor, IShellLocks locks, IHighlighterCustomization highlighterCustomization)
    {
      var dockSites = new List<Dock>();
      IErrorStripeStyleService errorStripeStyle = SErrorStripeStyleService.GetInstance();
      // Location is a flag set, so each side is tested with a bitwise AND.
      if ((errorStripeStyle.Style.Location & AnchorStyles.Left) != 0)
        dockSites.Add(Dock.Left);
      if ((errorStripeStyle.Style.Location & AnchorStyles.Right) != 0)
        dockSites.Add(Dock.Right);

      // Each margin gets the same id and width, plus a factory that builds a new view with that
      // margin's own lifetime.
      dockSites.ForEach(
        dock =>
        VsTextControlDynamicMargin.AddToTextControl(VsTextControl.VsTextView,
        new VsTextControlDynamicMargin.Data(myLifetime, GetMarginId(applicationDescriptor), ErrorStripeWidth,
                                            lifetime => CreateView(lifetime, locks, highlighterCustomization)), dock, vsEditorAdaptersFactoryService, applicationDescriptor));
    }
    
    /// <summary>
    /// Builds the marker canvas for the given size and, as a side effect, publishes the worst
    /// highlighter kind to the indicator. The whole computation runs under the read lock.
    /// </summary>
    private FrameworkElement ShowMarkers(Lifetime lifetime, Size sizePlace, IShellLocks locks, IHighlighterCustomization highlighterCustomization)
    {
      using (locks.UsingReadLock())
      {
        var httFragments = myMarkup.Value;
        // Without markup, an empty rectangle is returned and the error status is left unchanged.
        if (httFragments == null)
          return new Rectangle();

        double heightUsable = sizePlace.Height;

        var canvas = new Canvas {SnapsToDevicePixels = true};
        // The line count at the end of the document is the denominator for every marker position.
        int nTotalChars = httFragments.Document.GetTextLength();
        Int32<TextControlLine> nTotalLines = VsTextControl.Coords.FromDocOffset(nTotalChars).ToTextControlLineColumn().Line;
        Func<IHighlighter, double> CalcHighlighterPos = highlighter =>
          {
            Int32<TextControlLine> nLineNumber = VsTextControl.Coords.FromDocOffset((highlighter.Range.StartOffset + highlighter.Range.EndOffset)/2).ToTextControlLineColumn().Line;
            return heightUsable*(int) nLineNumber/(int) nTotalLines;
          };

        // Minimum vertical gap between markers: the larger of height/256 and 4 units. For a height
        // of 600, 600/256 ≈ 2.3, so 4 is used.
        double yMinDiff = Math.Max(heightUsable/256, 4);
        // Starts two gaps above zero, so a first marker at y = 0 is never skipped.
        double yLast = -yMinDiff*2;
        Func<IHighlighter, double, FrameworkElement> CreateBlah = (highlighter, y) =>
          {
            // Markers arrive sorted by midpoint, so a marker closer than the minimum gap to the
            // last drawn one is dropped. Example: after y = 150, a marker at y = 152 is skipped,
            // because 2 < 4.
            if (y - yLast < yMinDiff)
              return null;
            yLast = y;
            var btnz = new Button
              {
                Width = sizePlace.Width,
                Height = 2,
                IsTabStop = false,
                Focusable = false,
                SnapsToDevicePixels = true,
              };
            Canvas.SetLeft(btnz, 0);
            Canvas.SetTop(btnz, y);
            // The click is handled through ExecuteOrQueue on the view lifetime, and any exception
            // is logged rather than thrown out of the click handler.
            btnz.Click += ((sender, eventargs) => Logger.Catch(() =>
              locks.ExecuteOrQueue(lifetime, "NavigateFromErrorStripe", () => locks.ExecuteWithReadLock(() => {
                // The highlighter may have been removed since the stripe was drawn, so the caret
                // moves to its start only if it is still valid.
                if (highlighter.IsValid)
                  VsTextControl.Caret.MoveTo(highlighter.Range.StartOffset, CaretVisualPlacement.Generic);
              }))));
            Color c = highlighterCustomization.GetCustomizedRegisteredHighlighterAttributes(highlighter.ErrorStripeAttributes.ErrorStripeColorHighlighterAttributeId).Color.ToWPF();
            var rectColor = new Rectangle
              {
                Fill = new SolidColorBrush(c),
                RadiusX = 1,
                RadiusY = 1,
                SnapsToDevicePixels = true,
              };
            // The frozen shared glare is laid over the per-highlighter colour rectangle.
            LinearGradientBrush glareBrush = myBrushHighlighterMarkGlare;
            var rectGlare = new Rectangle
              {
                Fill = glareBrush,
                RadiusX = 1,
                RadiusY = 1,
                SnapsToDevicePixels = true,
              };
            // The template is only a ContentPresenter, so the button shows just the two rectangles
            // and no standard button look.
            btnz.Template = myTemplateButtonContentPresenter;
            btnz.Cursor = Cursors.Hand;
            btnz.Content = new Grid() { Children = {rectColor, rectGlare} };
            btnz.ToolTip = highlighter.ErrorStripeToolTip;
            return btnz;};

        // Starts at None and is raised by each valid highlighter. The worst kind is the one
        // highest in the enum's order.
        ErrorStripeKind kindWorst = ErrorStripeKind.None;
        Action<IHighlighter> Test = highlighter =>
          {
            // Keeps the larger of the current worst kind and this highlighter's kind.
            kindWorst = (kindWorst > highlighter.ErrorStripeAttributes.Kind) ? kindWorst : highlighter.ErrorStripeAttributes.Kind;
          };

        // Only valid highlighters marked for the stripe get markers. They are ordered by the same
        // midpoint the position uses, which the gap check depends on.
        foreach (IHighlighter highlighter in httFragments.GetHighlightersEnumerable().Where(highlighter => highlighter.ErrorStripeAttributes.IsShowing && highlighter.IsValid).OrderBy(highlighter => (highlighter.Range.StartOffset + highlighter.Range.EndOffset)/2))
        {
          FrameworkElement btnz = CreateBlah(highlighter, CalcHighlighterPos(highlighter));
          if (btnz != null)
            canvas.Children.Add(btnz);  
        }

        // The worst kind is taken over every valid highlighter, including those not shown on the
        // stripe.
        httFragments.GetHighlightersEnumerable().Where(highlighter => highlighter.IsValid).ForEach(Test);

        // Setting this drives the indicator colours and the tooltip through the bindings made when
        // the views were built.
        myErrorStripeErrorStatus.Value = kindWorst;
     
        return canvas;
      }
    }

    /// <summary>
    /// Shared by all views of this control: every change source fires into it, and each markers
    /// place rebuilds when it fires out.
    /// </summary>
    private readonly GroupingEvent myNeedsRepaint;
    /// <summary>
    /// Last worst kind published by ShowMarkers; it starts as None until the first repaint.
    /// </summary>
    private readonly IProperty<ErrorStripeKind> myErrorStripeErrorStatus = new Property<ErrorStripeKind>("ErrorStripeErrorStatus", ErrorStripeKind.None);
    /// <summary>
    /// Current markup model; it stays null until InitNeedsRepaint sets it.
    /// </summary>
    private readonly IProperty<IDocumentMarkup> myMarkup = new Property<IDocumentMarkup>("ErrorStripeMarkup");
    private readonly LinearGradientBrush myBrushHighlighterMarkGlare;
    /// <summary>
    /// Shared template that strips the button down to its content presenter.
    /// </summary>
    private readonly ControlTemplate myTemplateButtonContentPresenter =
      new ControlTemplate(typeof (Button)) { VisualTree = new FrameworkElementFactory(typeof (ContentPresenter)) };
  }
}
