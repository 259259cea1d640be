/*
 * Builds a diagnostics window that shows the state of the text control manager. The window is
 * shown whenever the ShowWindow signal fires, and the action handler fires that signal. The window
 * lists the focused, last focused and current frame text controls, the number of visible controls,
 * and every known text control sorted by name with a status icon and tooltip. A hyperlink opens a
 * second window that tracks the scrolling viewport and caret of the last focused control. Every
 * value on screen comes from a property binding tied to a window lifetime, so updates stop when
 * that lifetime ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Extensions;
using JetBrains.Util;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using IWin32Window=System.Windows.Forms.IWin32Window;

namespace JetBrains.TextControl.Diagnostics {
  /// <summary>
  /// Diagnostics tool for TextControl implementation.
  /// </summary>
  [ShellComponent]
  public class TextControlDebugMonitor {

    /// <summary>
    /// Fired to bring up the monitor window; InitWindow subscribes to it for the component's
    /// lifetime.
    /// </summary>
    public readonly ISimpleSignal ShowWindow;

    /// <summary>
    /// The main window is optional and may be null, in which case the monitor window is created
    /// without an owner.
    /// </summary>
    public TextControlDebugMonitor(Lifetime lifetime, [Optional]IMainWindow mainwin, ITextControlManager textControlManager, IApplicationDescriptor applicationDescriptor, IShellLocks locks)
    {
      ShowWindow = new SimpleSignal(lifetime, "ShowWindow");
      // The signal must exist before InitWindow runs, because InitWindow subscribes to it;
      // swapping these two lines would subscribe to a null field.
      InitWindow(lifetime, mainwin, textControlManager, applicationDescriptor, locks);
    }

    /// <summary>
    /// The handler is not injected, so it looks up the monitor component through the global
    /// component container before firing its signal.
    /// </summary>
    [ActionHandler]
    public class TextControlDebugMonitor_ShowAction : IActionHandler {

      void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute) {
        PlatformObsoleteStatics.Instance.Components.Get<TextControlDebugMonitor>().ShowWindow.Fire();
      }

      /// <summary>
      /// Returns true without touching the presentation or calling nextUpdate, so the action is
      /// always enabled.
      /// </summary>
      bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) {
        return true;
      }

    }

    #region Scrolling & Caret

    /// <summary>
    /// Fills a window supplied by the caller with a flow document; every binding made here is tied
    /// to disWindow, so all updates stop once that lifetime ends.
    /// </summary>
    private static void ShowScrollingAndCaret(Lifetime disWindow, Window window, IApplicationDescriptor product, ITextControlManager textman)
    {
      window.Title = "TextControl Scrolling & Caret";
      window.Width = 300;
      window.Height = 200;
      window.Background = SystemColors.ControlBrush;
      window.ShowInTaskbar = true;
      window.Icon = product.ProductIcon.ToAvalonImageSource();

      FlowDocument doc;
      window.Content = new FlowDocumentScrollViewer {
                                  HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                  VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                  Document = (doc = new FlowDocument().SetSystemFont())
                                };


      doc.AddPara().Append("Displays the scrolling viewport are and caret position for the last focused text control.");

      // Each call makes a new run, because a WPF text element can have only one parent and every
      // field needs its own run.
      Func<RunBindable> FCreateRun = () => new RunBindable {
                                                             FontFamily = new FontFamily("Consolas, Courier New"),
                                                             Foreground = Brushes.Navy
                                                           };

      // Binds a run to the last focused control, converted by FConvert; when no control is focused
      // the run shows an empty string.
      Func<Func<ITextControl, string>,RunBindable> NaviFromLastFocused = FConvert =>
        FCreateRun().BindFrom(textman.LastFocusedTextControl, disWindow, value => value != null ? FConvert(value).ToString(CultureInfo.InvariantCulture) : "");

      doc.AddPara().Append("Last focused text control: ").Append(NaviFromLastFocused(TextControlToDisplayName));

      // ForEachValue gives a nested lifetime ltc for each new control; the anchor created for that
      // control feeds its rectangle into propAnchor only while that control stays last focused. On
      // null the property is reset to Rect.Empty, which the run below shows as empty text.
      var propAnchor = new Property<Rect>("Anchor");
      textman.LastFocusedTextControl.ForEachValue(disWindow, (ltc, tc) => {
        if (tc == null) {
          propAnchor.Value = Rect.Empty;
          return;
        }
        tc.Window.CreateViewportAnchor(ltc).Rectangle.FlowInto(ltc, propAnchor);
      });
      doc.AddPara().Append("Viewport Anchor: ").Append(FCreateRun().BindFrom(propAnchor, disWindow, rc => !rc.IsEmpty ? rc.ToString() : ""));


      doc.AddPara().Append("Viewport", FontStyles.Normal, FontWeights.Bold, null);

      // The cascading binding follows the viewport range of whichever control is last focused. The
      // fresh Tmp property supplies the value while there is none, so the target keeps its default
      // null and the runs show empty text.
      var propViewportRange = new Property<TextControlPosRange>("propViewportRange");
      disWindow.Add(propViewportRange);
      PropertyBinding.CreateCascading(disWindow, textman.LastFocusedTextControl, tc => tc.Scrolling.ViewportRange, new Property<TextControlPosRange>("Tmp"), propViewportRange);

      Func<Func<TextControlPosRange,object>,RunBindable> NaviFromViewportRange = FConvert =>
        FCreateRun().BindFrom(propViewportRange, disWindow, value => value != null ? FConvert(value).ToString() : "");
      // Each field below converts the same range to a different coordinate system; all are
      // recomputed whenever the range property changes.
      doc.AddPara().Append("Range as TextControlLineColumn: ").Append(NaviFromViewportRange(fp => fp.ToTextControlLineColumnRangeNormalized()));
      doc.AddPara().Append("Range as DocLineColumn: ").Append(NaviFromViewportRange(fp => fp.ToDocLineColumnRangeNormalized()));
      doc.AddPara().Append("Range as DocOffset: ").Append(NaviFromViewportRange(fp => fp.ToDocRangeNormalized()));
      doc.AddPara().Append("Range as Canvas: ").Append(NaviFromViewportRange(fp => String.Format("[{0} - {1}]", fp.Start.ToCanvas().Location, fp.End.ToCanvas().Location)));
      doc.AddPara().Append("Range as Screen: ").Append(NaviFromViewportRange(fp => String.Format("[{0} - {1}]", fp.Start.ToScreen().Location, fp.End.ToScreen().Location)));

      // Same cascading pattern as the range, but for the viewport rectangle; a default rectangle
      // is treated as no value and shown as empty text.
      var propViewportRect = new Property<JetBrains.TextControl.Graphics.Rect>("propViewportRect");
      disWindow.Add(propViewportRect);
      PropertyBinding.CreateCascading(disWindow, textman.LastFocusedTextControl, tc => tc.Scrolling.ViewportRect, new Property<JetBrains.TextControl.Graphics.Rect>("Tmp"), propViewportRect);

      Func<Func<JetBrains.TextControl.Graphics.Rect, object>,RunBindable> NaviFromViewportRect = FConvert =>
        FCreateRun().BindFrom(propViewportRect, disWindow, value => value != default(JetBrains.TextControl.Graphics.Rect) ? FConvert(value).ToString() : "");
      // The far corner is the location plus the size; for example, location (0,100) with size
      // (300,200) gives Far (300,300).
      doc.AddPara().Append("Viewport Rectangle: ").Append(NaviFromViewportRect(rect => String.Format("Near {0} Far {1} Size {2}", rect.Location, rect.Location + rect.Size, rect.Size)));


      doc.AddPara().Append("Caret", FontStyles.Normal, FontWeights.Bold, null);

      var propCaretPos = new Property<ITextControlPos>("propViewportRange");
      disWindow.Add(propCaretPos);
      // Follows the caret position of the last focused control, with the Tmp property supplying
      // the value while no control is focused.
      PropertyBinding.CreateCascading(disWindow, textman.LastFocusedTextControl, tc => tc.Caret.Position, new Property<ITextControlPos>("Tmp"), propCaretPos);

      Func<Func<ITextControlPos,object>,RunBindable> NaviFromCaretPos = FConvert =>
        FCreateRun().BindFrom(propCaretPos, disWindow, value => value != null ? FConvert(value).ToString() : "");
      doc.AddPara().Append("Pos as TextControlLineColumn: ").Append(NaviFromCaretPos(pos => pos.ToTextControlLineColumn()));
      doc.AddPara().Append("Pos as DocLineColumn: ").Append(NaviFromCaretPos(pos => pos.ToDocLineColumn()));
      doc.AddPara().Append("Pos as DocOffsetAndVirtual: ").Append(NaviFromCaretPos(pos => pos.ToDocOffsetAndVirtual()));
      doc.AddPara().Append("Pos as Canvas: ").Append(NaviFromCaretPos(pos => pos.ToCanvas()));
      doc.AddPara().Append("Pos as Screen: ").Append(NaviFromCaretPos(pos => pos.ToScreen()));


      // Both runs are always in the paragraph; only their visibility changes. When range and caret
      // are both present, exactly one of them is visible. When either is null, both are hidden.
      var yes = new RunBindable("Yes") { Foreground = Brushes.Green, FontWeight = FontWeights.Bold};
      var nop = new RunBindable("No")  { Foreground = Brushes.Red, FontWeight = FontWeights.Bold};

      // Containment is tested in document offsets: with a viewport covering offsets 100 to 500 and
      // the caret at offset 120, Yes becomes visible and No is hidden.
      PropertyBinding.Create2(disWindow, propViewportRange, propCaretPos, yes.IsVisible,
        (range,pos) => range != null && pos != null && range.ToDocRangeNormalized().Contains(pos.ToDocOffset()));
      PropertyBinding.Create2(disWindow, propViewportRange, propCaretPos, nop.IsVisible,
        (range,pos) => range != null && pos != null && !range.ToDocRangeNormalized().Contains(pos.ToDocOffset()));
      doc.AddPara().Append("Caret is in viewport: ").Append(yes).Append(nop);
    }

    #endregion

    #region All Text Controls List

    /// <summary>
    /// Builds the list part of the main window: a caption docked on top and a list box filling the
    /// rest, backed by a collection that mirrors the manager's text controls.
    /// </summary>
    private static UIElement InitWindow_All(Lifetime disWindow, ITextControlManager textman) {

      var layout = new DockPanel { Margin = new Thickness(5) };
      layout.Children.Add(new TextBlock().Append("All Text Controls:").Dock(Dock.Top));

      var visibles = new ObservableCollection<ITextControl>();
      // Keeps the collection sorted by display name using case-insensitive current-culture
      // comparison. The new control is inserted before the first entry whose name compares
      // greater, so equal names go after existing ones. For example, inserting B.cs into [a.cs,
      // c.cs] stops at index 1.
      textman.TextControls.AddRemove.Advise_Add(disWindow, args => {

        var name = TextControlToDisplayName(args.Value);
        int idx;
        for (idx=0; idx < visibles.Count; idx++) {
          if (String.Compare(TextControlToDisplayName(visibles[idx]), name, StringComparison.CurrentCultureIgnoreCase) > 0) break;
        }
        visibles.Insert(idx, args.Value);
      });
      // Removal is by reference, so the entry goes away no matter where the sort placed it.
      textman.TextControls.AddRemove.Advise_Remove(disWindow, args => visibles.Remove(args.Value));

      layout.Children.Add(new ListBox {
                                Background = SystemColors.ControlBrush,
                                BorderThickness = new Thickness(0),
                                ItemsSource = visibles,
                                ItemTemplate = new DataTemplateDelegate(() => RenderTextControlItemTemplate(disWindow, textman))
                              });

      return layout;
    }

    /// <summary>
    /// Builds the visual for one list item. The item's DataContext, set by the list box to the text
    /// control, is wrapped into a typed property. Four status flags are derived from it and shared
    /// by the icon and the tooltip. These bindings are tied to the window lifetime, not to the
    /// item.
    /// </summary>
    private static UIElement RenderTextControlItemTemplate(Lifetime disWindow, ITextControlManager textman) {

      var item = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      var item_tc = ((IHaveUntypedProperty)DependencyPropertyWrapper.Create<object>(disWindow, item, FrameworkElement.DataContextProperty, true)).AsUntyped.OfType<ITextControl>(disWindow);
      disWindow.Add(item_tc);

      var IsFocused = new Property<bool>("IsFocused");
      var IsVisibleOnScreen = new Property<bool>("IsVisibleOnScreen");
      var IsLastFocused = new Property<bool>("IsLastFocused");
      var IsCurrentFrame = new Property<bool>("IsCurrentFrame");
      disWindow.Add(IsFocused, IsVisibleOnScreen, IsLastFocused, IsCurrentFrame);
      // When the item has no text control, the False property supplies the value, so the flag
      // reads false.
      PropertyBinding.CreateCascading(disWindow, item_tc, tc => tc.Window.IsFocused, PropertyBinding.False, IsFocused);
      PropertyBinding.CreateCascading(disWindow, item_tc, tc => tc.Window.IsVisibleOnScreen, PropertyBinding.False, IsVisibleOnScreen);
      // Last focused and current frame are reference comparisons; a null item never counts as
      // either.
      PropertyBinding.Create2(disWindow, item_tc, textman.LastFocusedTextControl, IsLastFocused, (tcThis, tcLast) => tcThis != null && tcThis == tcLast);
      PropertyBinding.Create2(disWindow, item_tc, textman.CurrentFrameTextControl, IsCurrentFrame, (tcThis, tcFrm) => tcThis != null && tcThis == tcFrm);

      item.Children.Add(RenderTextControlItemTemplate_Icon(disWindow, IsFocused, IsVisibleOnScreen, IsLastFocused, IsCurrentFrame));
      item.Children.Add(RenderTextControlItemTemplate_Label(disWindow));
      item.ToolTip = RenderTextControlItemTemplate_ToolTip(disWindow, IsFocused, IsVisibleOnScreen, IsLastFocused, IsCurrentFrame);

      return item;
    }

    /// <summary>
    /// Stacks four 16-pixel ellipses in one grid cell; later children draw on top. The base fill is
    /// lime when focused, yellow when only visible, and silver otherwise. A fixed gradient overlay
    /// gives it shading. A dashed ring marks the last focused control, and a solid ring marks the
    /// current frame control; both rings can show at once.
    /// </summary>
    private static Grid RenderTextControlItemTemplate_Icon(Lifetime disWindow, IProperty<bool> IsFocused, IProperty<bool> IsVisibleOnScreen, IProperty<bool> IsLastFocused, IProperty<bool> IsCurrentFrame)
    {

      var layout = new Grid { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1) };

      var BulkColor = new Property<Brush>(disWindow, "BulkColor");
      PropertyBinding.Create2(disWindow, IsFocused, IsVisibleOnScreen, BulkColor, (foc, vis) =>
        foc ? Brushes.Lime : (vis ? Brushes.Yellow : Brushes.Silver));

      Ellipse ovalBulk;
      layout.Children.Add(ovalBulk = new Ellipse());
      DependencyPropertyWrapper.FlowInto(BulkColor, ovalBulk, Shape.FillProperty);

      layout.Children.Add(new Ellipse {
                            Fill = new RadialGradientBrush {
                              Center = new System.Windows.Point(0.5, 0.5),
                              RadiusX = 1, RadiusY = 1,
                              GradientOrigin = new System.Windows.Point(0.3, 0.3),
                              GradientStops = {
                                                new GradientStop(Colors.White, 0),
                                                new GradientStop(Colors.Transparent, 0.1),
                                                new GradientStop(Color.FromArgb(128,0,0,0), 1),
                                              }
                            }
                          });

      Ellipse ovalLastFocused;
      layout.Children.Add(ovalLastFocused = new Ellipse{Fill = Brushes.Transparent, Stroke=Brushes.Green, StrokeThickness= 1, StrokeDashArray = new DoubleCollection(new[]{3d,3}) });
      // The flag is mapped to Hidden rather than Collapsed, so the ring keeps its place in the
      // grid when not shown.
      DependencyPropertyWrapper.FlowInto(IsLastFocused
        .Select(disWindow, "ToVisibility", value => value ? Visibility.Visible : Visibility.Hidden),
        disWindow, ovalLastFocused, UIElement.VisibilityProperty);

      Ellipse ovalCurrentFrame;
      layout.Children.Add(ovalCurrentFrame = new Ellipse{Fill = Brushes.Transparent, Stroke=Brushes.Green, StrokeThickness= 1, });
      DependencyPropertyWrapper.FlowInto(IsCurrentFrame
        .Select(disWindow, "ToVisibility", value => value ? Visibility.Visible : Visibility.Hidden),
        disWindow, ovalCurrentFrame, UIElement.VisibilityProperty);

      return layout;
    }

    /// <summary>
    /// These bindings have no Source, so they bind to the item's DataContext, the text control
    /// itself. The name comes from the shared converter, and the color is maroon for
    /// TextControlImpl and navy for any other implementation.
    /// </summary>
    private static TextBlock RenderTextControlItemTemplate_Label(Lifetime disWindow) {

      var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas, Lucida Console, Courier New"), Margin = new Thickness(3,0,0,0) };
      var conv = ValueConverter.Create<ITextControl, SolidColorBrush>(textcontrol => textcontrol is TextControlImpl ? Brushes.Maroon : Brushes.Navy);

      label.Bind(TextBlock.TextProperty, new Binding {Converter = TextControlToDisplayNameConverter});
      label.Bind(TextBlock.ForegroundProperty, new Binding { Converter = conv });

      return label;
    }

    /// <summary>
    /// Tooltip with three lines: the name in bold, the implementation kind, and a status line. For
    /// example, not focused but visible and last focused gives "Visible, Last Focused". Focus takes
    /// precedence over visibility in that status.
    /// </summary>
    private static FrameworkElement RenderTextControlItemTemplate_ToolTip(Lifetime lifeWindow, IProperty<bool> IsFocused, IProperty<bool> IsVisibleOnScreen, IProperty<bool> IsLastFocused, IProperty<bool> IsCurrentFrame) {

      var toollayout = new StackPanel();
      var conv = ValueConverter.Create<ITextControl, SolidColorBrush>(textcontrol => textcontrol is TextControlImpl ? Brushes.Maroon : Brushes.Navy);

      toollayout.Children.Add(new TextBlock { FontWeight = FontWeights.Bold }.Bind(TextBlock.TextProperty, new Binding { Converter = TextControlToDisplayNameConverter }));
      toollayout.Children.Add(new TextBlock().Bind(TextBlock.ForegroundProperty, new Binding {Converter = conv}).Bind(TextBlock.TextProperty, new Binding { Converter = ValueConverter.Create<ITextControl, string>(textcontrol => textcontrol is TextControlImpl ? "Homebrew Text Control" : "Visual Studio Text Control") }));

      var ToolTipText = new Property<string>(lifeWindow, "ToolTipText");
      PropertyBinding.Create4(lifeWindow, IsFocused, IsVisibleOnScreen, IsLastFocused, IsCurrentFrame, ToolTipText,
        (foc,vis,last,frm) => (foc ? "Focused" : (vis ? "Visible" : "Invisible")) + (last ? ", Last Focused" : "") + (frm ? ", Current Frame" : ""));
      TextBlock tbkToolTip;
      toollayout.Children.Add(tbkToolTip = new TextBlock());
      DependencyPropertyWrapper.FlowInto(ToolTipText, tbkToolTip, TextBlock.TextProperty);

      return toollayout;
    }

    #endregion

    /// <summary>
    /// Adds one caption-and-value row through the two callbacks. The value text follows
    /// propTextControl's Value, shown in maroon when a control is present and in gray, as
    /// "&lt;NULL&gt;", when it is null.
    /// </summary>
    private static void InitWindow_ReportTextControl(IProperty<ITextControl> propTextControl, string sCaption, Action<UIElement> FAddLeft, Action<UIElement> FAddRight) {
      FAddLeft(new TextBlock{VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3) }.Append(sCaption));
      FAddRight(new TextBlock{ FontFamily=new FontFamily("Consolas, Lucida Console, Courier New"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3) }
        .Bind(TextBlock.ForegroundProperty, new Binding {
                    Source = propTextControl,
                    Path = new PropertyPath("Value"),
                    Converter = ValueConverter.Create<ITextControl, SolidColorBrush>(textcontrol => textcontrol!=null?Brushes.Maroon:Brushes.Gray) })
        .Bind(TextBlock.TextProperty, new Binding {
                    Source = propTextControl,
                    Path = new PropertyPath("Value"),
                    Converter = TextControlToDisplayNameConverter})
        );
    }

    /// <summary>
    /// Returns a hyperlink that opens the scrolling and caret window. The click does not show the
    /// window directly; it goes through ExecuteOrQueueReadLock, so ShowScrollingAndCaret builds its
    /// content under the shell read lock. The second window is created without an owner.
    /// </summary>
    private static UIElement InitWindow_Viewport(Lifetime lifeOwnerWindow, Window winOwner, IShellLocks locks, IApplicationDescriptor product, ITextControlManager textman) {
      var reusable = new CreateOrReuseWindow(lifeOwnerWindow, null, (lifetime, window) => ShowScrollingAndCaret(lifetime, window, product, textman));

      return new TextBlock(new Hyperlink(new Run("LastFocusedTextControl Scrolling and Caret")).OnEventC(Hyperlink.ClickEvent, (s, e) =>locks.ExecuteOrQueueReadLock(lifeOwnerWindow, "LastFocusedTextControl Scrolling and Caret", reusable.Show)));
    }


    /// <summary>
    /// Shows how many text controls are visible. The count is formatted with N0 in the current
    /// culture, so 1234 becomes "1,234" under an English culture. It is drawn gray at zero and navy
    /// otherwise.
    /// </summary>
    private static void InitWindow_Visibles(Lifetime lifetime, Action<UIElement> FAddLeft, Action<UIElement> FAddRight, ITextControlManager textman) {
      FAddLeft(new TextBlock{VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3) }.Append("Visible Text Controls: "));
      var propVisibles = textman.VisibleTextControls.CreateCount(lifetime);
      RunBindable tbkText;
      FAddRight(new TextBlock{ FontFamily=new FontFamily("Consolas, Lucida Console, Courier New"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3) }
        .Append(tbkText = new RunBindable())
        );
      propVisibles.FlowInto(lifetime, tbkText.Text, cnt => cnt.ToString("N0"));
      propVisibles.FlowInto<int, Brush>(lifetime, tbkText.GetForegroundProp(), cnt => cnt > 0 ? Brushes.Navy : Brushes.Gray);
    }

    /// <summary>
    /// Prefers the bare file name of the document moniker. If FileSystemPath throws for a moniker
    /// that is not a path, CatchIgnore swallows the exception and the full moniker is returned. For
    /// example, C:\src\Foo.cs gives Foo.cs.
    /// </summary>
    private static string TextControlToDisplayName([CanBeNull] ITextControl textcontrol) {
      if (textcontrol == null) return "<NULL>";
      var nice = textcontrol.Document.Moniker;
      Logger.CatchIgnore(() => { nice = new FileSystemPath(nice).Name; });
      return nice;
    }

    /// <summary>
    /// One shared converter instance is used by the item label, the tooltip and the report rows, so
    /// every place shows the same name for a control.
    /// </summary>
    private static readonly IValueConverter TextControlToDisplayNameConverter = ValueConverter.Create<ITextControl, String>(
      textcontrol => TextControlToDisplayName(textcontrol));

    /// <summary>
    /// The window builder runs each time CreateOrReuseWindow needs to fill a window, and it
    /// receives that window's lifetime. Rows go into a two-column grid: a captions column sized to
    /// content and a values column taking the rest of the width.
    /// </summary>
    private void InitWindow(Lifetime lifetime, [CanBeNull] IWin32Window mainwin, ITextControlManager textman, IApplicationDescriptor product, IShellLocks locks) {
      var reusable = new CreateOrReuseWindow(lifetime, mainwin, (lifeWindow, window) => {
        window.Title = "Text Controls";
        window.Width = 300;
        window.Height = 200;
        window.Background = SystemColors.ControlBrush;
        window.ShowInTaskbar = true;
        window.Icon = product.ProductIcon.ToAvalonImageSource();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        window.Content = grid;
        // Places an element in the given column of the last row that exists at call time. Each row
        // definition therefore has to be added before its builder runs, or the elements land in
        // the previous row.
        Action<UIElement, int> FAddLeft = (elem, col) => grid.Children.Add(elem.InGrid(col, grid.RowDefinitions.Count - 1));

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InitWindow_ReportTextControl(textman.FocusedTextControl, "Focused Text Control: ", FEx.BetaY(FAddLeft, 0), FEx.BetaY(FAddLeft, 1));

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InitWindow_ReportTextControl(textman.LastFocusedTextControl, "Last Focused Text Control: ", FEx.BetaY(FAddLeft, 0), FEx.BetaY(FAddLeft, 1));

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InitWindow_ReportTextControl(textman.CurrentFrameTextControl, "Current Frame Text Control: ", FEx.BetaY(FAddLeft, 0), FEx.BetaY(FAddLeft, 1));

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        InitWindow_Visibles(lifeWindow, FEx.BetaY(FAddLeft, 0), FEx.BetaY(FAddLeft, 1), textman);

        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
        // The list spans both columns and gets the star row, so it takes whatever height the fixed
        // rows leave.
        grid.Children.Add(InitWindow_All(lifeWindow,textman).InGrid(0, grid.RowDefinitions.Count-1, grid.ColumnDefinitions.Count, 1));

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(InitWindow_Viewport(lifeWindow, window, locks, product, textman).InGrid(0, grid.RowDefinitions.Count - 1, grid.ColumnDefinitions.Count, 1));
      });
      // Every firing of the signal calls Show on the same CreateOrReuseWindow instance.
      ShowWindow.Advise(lifetime, reusable.Show);
    }

  }
}
