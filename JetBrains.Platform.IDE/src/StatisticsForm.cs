/*
 * Shows a live, grouped tree of the values in Util.Statistics inside a resizable window, and
 * provides the presenters that turn each statistic into a line of rich text. The form builds its
 * layout, footer and tree view under one layout suspension, then a 500 ms timer refills the tree
 * model from Util.Statistics.Enumerate. Rows come from StatisticsPresenter, which marks any
 * statistic that has a breakpoint in red. GetOrCreateInstance keeps at most one open form at a
 * time. StructuredPresenterElement renders the same presenter output in WPF as icons placed around
 * a rich-text block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.TreeModels;
using JetBrains.UI.Controls;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.TreeView;
using JetBrains.Util;

namespace JetBrains.IDE
{
    public class StatisticsForm : Form
    {
        /// <summary>
        /// Started at the end of the constructor and disposed in Dispose, so Refresh only ticks
        /// after every control it touches exists.
        /// </summary>
        private readonly Timer myRefreshTimer = new Timer();
        private TableLayoutPanel myContentPanel;
        private BorderedPanel myButtonPanel;
        private readonly Color myNavigationBarColor;
        private Button myBreakpointButton;

        /// <summary>
        /// The timer is disposed only on the disposing path, after the base form has released its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                myRefreshTimer.Dispose();
        }

        /// <summary>
        /// Created with the form and handed to the tree view in InitializeView.
        /// </summary>
        private readonly TreeViewController myController = new StatisticsController();
        private TreeModelPresentableView myView;
        private TreeGroupModel<StatisticsNode> myModel;
        private readonly IColorThemeManager myThemeManager;

        /// <summary>
        /// Puts each node under a cascade built from its Groups, so nodes that share group paths
        /// share the same nested group nodes.
        /// </summary>
        private class StatisticsGroupProvider : ITreeGroupProvider<StatisticsNode>
        {
            public object ExtractGroupObject(StatisticsNode item)
            {
                return new CascadeGroup(item.Groups);
            }
        }

        /// <summary>
        /// The order of the Initialize calls matters: InitializeLayout creates myContentPanel,
        /// which both InitializeFooter and InitializeView add to. InitializeFooter must also run
        /// before the timer starts, because it creates the button that Refresh enables.
        /// </summary>
        public StatisticsForm(IApplicationDescriptor applicationDescriptor, IColorThemeManager themeManager)
        {
            myThemeManager = themeManager;
            using (new LayoutSuspender(this))
            {
                InitializeForm(applicationDescriptor);
                InitializeLayout();
                InitializeFooter();
                InitializeView();
            }
            myRefreshTimer.Interval = 500;
            myRefreshTimer.Tick += Refresh;
            myRefreshTimer.Start();
            ApplyColorTheme();
            // The theme subscription lives on its own lifetime, which ends when the form is
            // disposed. This way the theme manager stops calling ApplyColorTheme on a dead form.
            var lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);
            themeManager.ColorThemeChanged.Advise(lifetimeDefinition.Lifetime, x => ApplyColorTheme());
            Disposed += (s, a) => lifetimeDefinition.Terminate();
        }

        private Color FooterBackground
        {
            get
            {
                return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.DialogFooterBackground);
            }
        }

        private Color FooterForeground
        {
            get
            {
                return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.DialogFooterForeground);
            }
        }

        /// <summary>
        /// Only the footer fill is themed here. Invalidate(true) repaints child controls too, so
        /// the new color shows at once.
        /// </summary>
        private void ApplyColorTheme()
        {
            myButtonPanel.FillColor = FooterBackground;
            Invalidate(true);
        }

        /// <summary>
        /// Runs on every timer tick. Any exception is logged and swallowed, so a failing
        /// enumeration leaves the previous items in place and the timer keeps ticking.
        /// </summary>
        private void Refresh(object sender, EventArgs e)
        {
            try
            {
                // The three statistics declared below stay suspended while the model is refilled.
                // Each Suspend result is disposed when its using block ends, which resumes that
                // statistic.
                using (ObjectStatistics.Suspend())
                using (TreeModelNodeStatistics.Suspend())
                using (DictionaryStatistics.Suspend())
                {
                    if (myModel != null)
                        myModel.Items = Util.Statistics.Enumerate();
                    // Breakpoint is clickable only while a debugger is attached. The check repeats
                    // every 500 ms, so attaching a debugger later enables the button without
                    // reopening the form.
                    myBreakpointButton.Enabled = Debugger.IsAttached;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Holds the single shared form. The Closed handler clears it, so the next call builds a
        /// new one.
        /// </summary>
        private static StatisticsForm ourInstance;

        /// <summary>
        /// Returns the existing form if one is open. Otherwise it builds a new one whose Closed
        /// handler disposes it and resets the field. The descriptor and theme manager are used only
        /// when a new form is created.
        /// </summary>
        public static StatisticsForm GetOrCreateInstance(IApplicationDescriptor applicationDescriptor, IColorThemeManager themeManager)
        {
            if (ourInstance == null)
            {
                ourInstance = new StatisticsForm(applicationDescriptor, themeManager);
                ourInstance.Closed += (_, __) =>
                                      {
                                          ourInstance.Dispose();
                                          ourInstance = null;
                                      };
            }
            return ourInstance;
        }

        /// <summary>
        /// Allocated once at type initialization with fixed keys and used only as suspension scopes
        /// in Refresh.
        /// </summary>
        private static readonly Statistics TreeModelNodeStatistics = Statistics.Allocate("Collections.HashSet.<TreeModelNode>");
        private static readonly Statistics ObjectStatistics = Statistics.Allocate("Collections.HashSet.<Object>");
        private static readonly Statistics DictionaryStatistics = Statistics.Allocate("Collections.Dictionary.<Object,List`1>");

        /// <summary>
        /// Sorting compares node DataValues through StatisticComparer, wrapped by
        /// DelegatingComparer. The view fills cell (0,0) of the content panel, above the footer in
        /// row 1.
        /// </summary>
        private void InitializeView()
        {
            myModel = new TreeGroupModel<StatisticsNode>
                      {
                          Items = Util.Statistics.Enumerate(),
                          GroupProviders = new[] { new StatisticsGroupProvider() },
                          Comparer = DelegatingComparer<TreeModelNode, object>.Create(source => source.DataValue, new StatisticComparer())
                      };

            myView = new TreeModelPresentableView(myModel, myController)
                     {
                         TabIndex = 1,
                         Presenter = new StatisticsPresenter(),
                         Dock = DockStyle.Fill
                     };
            myContentPanel.Controls.Add(myView, 0, 0);
        }

        /// <summary>
        /// Opens at a 400x600 client area, centered on its parent, with no minimize or maximize box
        /// and no taskbar entry.
        /// </summary>
        private void InitializeForm(IApplicationDescriptor applicationDescriptor)
        {
            Icon = applicationDescriptor.ProductIcon;
            Text = "Statistics";
            MaximizeBox = false;
            MinimizeBox = false;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 600);
        }

        /// <summary>
        /// One full-width column with two rows. Row 0 takes all spare height for the tree, and row
        /// 1 sizes to the footer.
        /// </summary>
        private void InitializeLayout()
        {
            myContentPanel = new TableLayoutPanel
                             {
                                 TabIndex = 0,
                                 AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                 Margin = Padding.Empty,
                                 Padding = Padding.Empty,
                                 Dock = DockStyle.Fill
                             };

            myContentPanel.ColumnStyles.Insert(0, new ColumnStyle(SizeType.Percent, 100));
            myContentPanel.RowStyles.Insert(0, new RowStyle(SizeType.Percent, 100));
            myContentPanel.RowStyles.Insert(1, new RowStyle(SizeType.AutoSize));

            Controls.Add(myContentPanel);
        }

        /// <summary>
        /// Tab order runs Close, Clear, then Breakpoint (TabIndex 2 to 4). The ampersands make L
        /// and B the access keys for Clear and Breakpoint.
        /// </summary>
        private void InitializeFooter()
        {
            Button closeButton = new Button
                                 {
                                     TabIndex = 2,
                                     Text = "Close",
                                     DialogResult = DialogResult.Cancel,
                                     Margin = new Padding(3, 5, 3, 5)
                                 };
            // Close is called explicitly as well as through DialogResult.Cancel. That firing
            // closes the form, which also ends the shared instance via its Closed handler.
            closeButton.Click += (_, __) => Close();

            Button clearButton = new Button
                                 {
                                     TabIndex = 3,
                                     Text = "C&lear",
                                     Margin = new Padding(3, 5, 3, 5)
                                 };
            // Clear resets all statistics, then re-enumerates them into the model.
            clearButton.Click += (_, __) =>
                                 {
                                     Util.Statistics.ClearAll();
                                     myModel.Items = Util.Statistics.Enumerate();
                                 };

            myBreakpointButton = new Button
                                 {
                                     TabIndex = 4,
                                     Text = "&Breakpoint",
                                     Margin = new Padding(3, 5, 3, 5)
                                 };

            // Returns without a focused node. If the focused node holds a StatisticsNode or a
            // StatisticsGroup, every row is re-presented, so the red (Break) marks from Highlight
            // match the current breakpoint state.
            myBreakpointButton.Click += (_, __) =>
                                        {
                                            TreeModelNode node = myView.ModelFocusedNode;
                                            if (node == null)
                                                return;

                                            StatisticsNode nodeValue = node.DataValue as StatisticsNode;
                                            if (nodeValue != null)
                                            {
                                                myView.UpdateAllNodesPresentation();
                                                return;
                                            }
                                            StatisticsGroup groupValue = node.DataValue as StatisticsGroup;
                                            if (groupValue != null)
                                                myView.UpdateAllNodesPresentation();
                                        };

            // A 1-pixel top border separates the footer from the tree. FillColor is set later by
            // ApplyColorTheme.
            myButtonPanel = new BorderedPanel
                            {
                                AutoSize = true,
                                BorderColor = SystemColors.ControlDark,
                                BorderWidth = new Padding(0, 1, 0, 0),
                                Margin = Padding.Empty,
                                Padding = Padding.Empty,
                                Dock = DockStyle.Fill,
                                TabIndex = 10
                            };
            myButtonPanel.RowStyles.Insert(0, new RowStyle(SizeType.Percent, 100));
            myButtonPanel.ColumnStyles.Insert(0, new ColumnStyle(SizeType.AutoSize)); // Clear button
            myButtonPanel.ColumnStyles.Insert(1, new ColumnStyle(SizeType.AutoSize)); // Breakpoint button
            // This percent column soaks up the free width, which pushes Close to the right edge
            // while Clear and Breakpoint stay left.
            myButtonPanel.ColumnStyles.Insert(2, new ColumnStyle(SizeType.Percent, 100)); // space
            myButtonPanel.ColumnStyles.Insert(3, new ColumnStyle(SizeType.AutoSize)); // Close button
            myButtonPanel.Controls.Add(clearButton, 0, 0);
            myButtonPanel.Controls.Add(myBreakpointButton, 1, 0);
            myButtonPanel.Controls.Add(closeButton, 3, 0);
            // Makes Escape trigger the Close button.
            CancelButton = closeButton;
            myContentPanel.Controls.Add(myButtonPanel, 0, 1);
        }
    }

    #region Statistic presenter

    /// <summary>
    /// Each registered handler is matched to the runtime type of a node's data. All four set the
    /// row's rich text first and then call Highlight to append a breakpoint mark.
    /// </summary>
    class StatisticsPresenter : StructuredPresenter<TreeModelNode, IPresentableItem>
    {
        public StatisticsPresenter()
        {
            Present<StatisticsGroup>(PresentGroup);
            Present<StatisticsCounter>(PresentCounter);
            Present<StatisticsActivity>(PresentActivity);
            Present<StatisticsCalculator>(PresentCalculator);
        }

        /// <summary>
        /// The elapsed time uses the custom format "# ###". For example, 12345.6 ms rounds to 12346
        /// and prints as "12 346 ms".
        /// </summary>
        private static void PresentActivity(StatisticsActivity value, IPresentableItem item, TreeModelNode structureElement, PresentationState state)
        {
            item.RichText = string.Format("{0} ~ {1:# ###} ms", value.Name, value.Time.TotalMilliseconds);
            Highlight(item, value.Key, value.Name);
        }

        private static void PresentCounter(StatisticsCounter value, IPresentableItem item, TreeModelNode element, PresentationState state)
        {
            item.RichText = string.Format("{0} = {1}", value.Name, value.Count);
            Highlight(item, value.Key, value.Name);
        }

        private static void PresentCalculator(StatisticsCalculator value, IPresentableItem item, TreeModelNode structureElement, PresentationState state)
        {
            item.RichText = string.Format("{0} = {1}", value.Name, value.Value);
            Highlight(item, value.Key, value.Name);
        }

        /// <summary>
        /// A group row shows only its ShortName. Highlight gets a null name, so the breakpoint
        /// check uses the group key alone.
        /// </summary>
        private static void PresentGroup(StatisticsGroup value, IPresentableItem item, TreeModelNode structureElement, PresentationState state)
        {
            item.RichText = value.ShortName;
            Highlight(item, value.Key, null);
        }

        /// <summary>
        /// Appends the marker to text already set by the caller. It must therefore run after
        /// RichText is assigned, or the mark would be overwritten.
        /// </summary>
        private static void Highlight(IPresentableItem item, string key, string name)
        {
            if (Statistics.HasBreakpoint(key, name))
                item.RichText.Append(" (Break)", JetBrains.UI.RichText.TextStyle.FromForeColor(Color.Red));
        }
    }

    #endregion

    #region WPF presenter

    namespace TreeBrowser.WPF
    {
        using System.Windows;
        using System.Windows.Controls;
        using System.Collections.Generic;
        using JetBrains.Annotations;
        using JetBrains.CommonControls;
        using JetBrains.TreeModels;
        using JetBrains.UI.Icons;
        using JetBrains.Util.dataStructures;
        using JetBrains.UI.Avalon.Controls;
        using JetBrains.UI.TreeView;
        using Orientation = System.Windows.Controls.Orientation;
        using TextBox = System.Windows.Controls.TextBox;

        /// <summary>
        /// Hosts a horizontal StackPanel that is rebuilt from the presenter whenever the presenter
        /// or DataContext changes.
        /// </summary>
        public class StructuredPresenterElement : CustomVisualsControl<StackPanel>
        {
            public StructuredPresenter<TreeModelNode, IPresentableItem> StructuredPresenter
            {
                get
                {
                    return (StructuredPresenter<TreeModelNode, IPresentableItem>) GetValue(StructuredPresenterProperty);
                }
                set
                {
                    SetValue(StructuredPresenterProperty, value);
                }
            }

            public static readonly DependencyProperty StructuredPresenterProperty =
                DependencyProperty.Register("StructuredPresenter", typeof(StructuredPresenter<TreeModelNode, IPresentableItem>),
                    typeof(StructuredPresenterElement), new PropertyMetadata(null, OnStructuredPresenterPropertyChanged));

            private static void OnStructuredPresenterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            {
            }

            /// <summary>
            /// The callback receives a label and an action, and decides whether to run the update
            /// now, queue it or merge it with pending ones. Its bool result is not used here.
            /// </summary>
            public StructuredPresenterElement([NotNull] Func<string, Action<bool>, bool> reentrancyGuardExecuteOrQueueOrMerge)
            {
                myReentrancyGuardExecuteOrQueueOrMerge = reentrancyGuardExecuteOrQueueOrMerge;
                Panel.Orientation = Orientation.Horizontal;
            }

            private readonly Func<string, Action<bool>, bool> myReentrancyGuardExecuteOrQueueOrMerge;

            protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
            {
                base.OnPropertyChanged(e);
                // Only changes to the presenter or DataContext trigger a rebuild. Routing it
                // through the guard under a fixed label lets repeated changes collapse into a
                // single Update.
                if (e.Property == StructuredPresenterProperty || e.Property == DataContextProperty)
                    myReentrancyGuardExecuteOrQueueOrMerge("StructuredPresenterElement.Update()", _ => Update());
            }

            /// <summary>
            /// Clears the panel first, so a missing presenter or a non-TreeModelNode DataContext
            /// leaves it empty rather than stale.
            /// </summary>
            private void Update()
            {
                Panel.Children.Clear();

                if (StructuredPresenter == null)
                    return;

                TreeModelNode node = DataContext as TreeModelNode;
                if (node == null)
                    return;

                FrugalLocalList<UIElement> shown = new FrugalLocalList<UIElement>();

                PresentableItem item = new PresentableItem();
                // Fills a fresh item, using the same per-type handlers as the tree view, with a
                // new default state.
                StructuredPresenter.UpdateItem(node, item, new PresentationState());

                // Left-placed icons keep their list order. Right-placed ones are added in reverse
                // after the text. For example, images L1, R1, L2, R2 come out as L1, L2, text, R2,
                // R1.
                for (int j = 0; j < item.Images.Count; j++)
                {
                    if (item.Images[j].Placement != ImagePlacement.LEFT)
                        continue;
                    shown.Add(new ThemedIconViewImage(item.Images[j].Icon) {ToolTip = item.Images[j].ToolTipText});
                }

                shown.Add(new RichTextPresenter(item.RichText));
                for (int j = item.Images.Count - 1; j >= 0; j--)
                {
                    if (item.Images[j].Placement != ImagePlacement.RIGHT)
                        continue;
                    shown.Add(new ThemedIconViewImage(item.Images[j].Icon) {ToolTip = item.Images[j].ToolTipText});
                }

                for (int i = 0; i < shown.Count; i++)
                {
                    // Inserts a 3x3 spacer between neighbouring elements, but not before the first
                    // one.
                    if (i > 0) Panel.Children.Add(new FrameworkElement {Width = 3, Height = 3});
                    Panel.Children.Add(shown[i]);
                }
            }
        }
    }

    #endregion
}
