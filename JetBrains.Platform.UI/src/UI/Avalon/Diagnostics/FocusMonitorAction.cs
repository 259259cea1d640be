/*
 * Opens a single Focus Monitor window that shows the focus log kept by the TrackFocus component. A
 * second invocation only focuses the window that is already open. A toolbar switches live logging
 * on and off and clears the log. A list shows the log entries, and tabs show details for the entry
 * selected in that list. The list and the tabs are linked through one selected-entry property.
 * Bindings made with the window's lifetime end when the window closes, and closing also resets the
 * field so a later invocation builds a new window.
 */
namespace JetBrains.UI.Avalon.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using JetBrains.ActionManagement;
    using JetBrains.Application;
    using JetBrains.Application.Progress;
    using JetBrains.Annotations;
    using JetBrains.DataFlow;
    using JetBrains.Threading;
    using JetBrains.UI.Application.Progress;
    using JetBrains.Util;

    [ActionHandler]
    internal class FocusMonitorAction : IActionHandler
    {
        /// <summary>
        /// Holds the window while it is open and is set back to null in its Closed handler.
        /// </summary>
        private Window myWindow;

        void IActionHandler.Execute([NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] DelegateExecute nextExecute)
        {
            if (myWindow != null)
            {
                myWindow.Focus();
                return;
            }

            var tracker = PlatformObsoleteStatics.Instance.GetComponent<TrackFocus>();
            var threading = PlatformObsoleteStatics.Instance.GetComponent<IThreading>();

            Grid rootPanel;
            myWindow = new Window
            {
                Title = "Focus Monitor",
                Width = 512,
                Height = 256,
                Content = rootPanel = new Grid()
            };

            // The lifetime for the window's bindings and log forwarding; it is terminated only by
            // closing the window.
            var definition = Lifetimes.Define(EternalLifetime.Instance);
            myWindow.Closed += (_, ____) =>
            {
                myWindow = null;
                definition.Terminate();
            };

            Lifetime lt = definition.Lifetime;
            // The entry selected in the list. The list writes it through a two-way binding, and
            // the detail tabs read it.
            var propSelEntry = new Property<TrackFocus.LogEntry>(lt, "SelEntry");

            rootPanel.AddRowChild("Auto", new ToolBarTray
            {
                ToolBars =
                {
                    new ToolBar
                    {
                        // The check box is bound to the Value of tracker.IsEnabled; the Clear
                        // button empties the tracker's log.
                        Items =
                        {
                            new CheckBox { Content = "Live Logging" }
                                .Bind(ToggleButton.IsCheckedProperty, new Binding("Value") { Source = tracker.IsEnabled }),

                            new Button { Content = "Clear" }
                                .OnEvent(Button.ClickEvent, () => tracker.Log.Clear())
                        }
                    }
                }
            });
            // The star widths split the width left after the 3-pixel splitter about one third to
            // the list and two thirds to the details.
            rootPanel.AddRowChild("*", new Grid()
                .AddColumnChild("*", CreateLogList(lt, tracker, propSelEntry, threading))
                .AddColumnChild("3px", new GridSplitter { Width=3, VerticalAlignment=VerticalAlignment.Stretch, HorizontalAlignment=HorizontalAlignment.Center })
                .AddColumnChild("2*", CreateDetailView(lt, propSelEntry)));

            myWindow.Show();
        }

        private static UIElement CreateDetailView(Lifetime lifetime, IProperty<TrackFocus.LogEntry> propSelEntry)
        {
            return new TabControl
            {
                Items = { CreateDetailView_Tree(propSelEntry), CreateDetailView_StackTrace(propSelEntry), CreateDetailView_Visual(propSelEntry) }
            };
        }

        private static TabItem CreateDetailView_StackTrace(IProperty<TrackFocus.LogEntry> propSelEntry)
        {
            var document = new FlowDocument().SetEditorFont();
            // For each non-null selected entry, the call stack is added as one paragraph. When
            // that entry's lifetime ends on a new selection, the document is cleared again.
            propSelEntry.ForEachValue_NotNull(EternalLifetime.Instance, (lifeLentry, lentry) => lifeLentry.AddBracket(
                () => document.AddPara().Inlines.Add(lentry.CallStack),
                () => document.Blocks.Clear()));

            return new TabItem
            {
                Header = "StackTrace",
                Content = new FlowDocumentScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Document = document
                }
            };
        }

        private static unsafe TabItem CreateDetailView_Tree(IProperty<TrackFocus.LogEntry> propSelEntry)
        {
            var document = new FlowDocument().SetSystemFont();
            // Each window record becomes one line: the handle in hex, the quoted title, the
            // managed class name and the window class name.
            Func<TrackFocus.LogEntry.WindowRecord, Paragraph> FFormatWindow = winrec => 
                new Paragraph(new Run(string.Format("{0} “{1}” {2} {3}", 
                    ((IntPtr)winrec.Hwnd).ToHexString(), winrec.Title, winrec.ManagedClassName, winrec.WndClassName)));
            // Adds one paragraph per window record of the selected entry and clears them when the
            // selection changes.
            propSelEntry.ForEachValue_NotNull(EternalLifetime.Instance, (lifeLentry, lentry) => lifeLentry.AddBracket(
                () => document.Blocks.AddRange(lentry.Windows.Select(FFormatWindow)),
                () => document.Blocks.Clear()));
            
            return new TabItem
            {
                Header = "Tree",
                Content = new FlowDocumentScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Document = document
                }
            };
        }

        private static TabItem CreateDetailView_Visual(IProperty<TrackFocus.LogEntry> propSelEntry)
        {
            return new TabItem {Header = "Visual"};
        }

        private static UIElement CreateLogList(Lifetime lifetime, TrackFocus tracker,
                                               IProperty<TrackFocus.LogEntry> propSelEntry, IThreading threading)
        {
            // Changes to the tracker's log are forwarded into this local list through the
            // invariant grouping events with a 0.1-second interval. The forwarding lasts only for
            // the window's lifetime, and the ListView shows this list rather than the tracker's
            // log.
            var obsLog = new ListEvents<TrackFocus.LogEntry>(lifetime, "LogOnThisThread");
            tracker.Log.FlowIntoGrouped_NoReplay(lifetime, obsLog, threading.GroupingEvents[Rgc.Invariant],
                                                 TimeSpan.FromSeconds(0.1), true);

            var ctrl = new ListView { ItemsSource = obsLog, Margin = new Thickness(5) }.SetEditorFont();
            // Selecting a row sets propSelEntry.Value, which rebuilds the detail tabs.
            ctrl.Bind(Selector.SelectedItemProperty, new Binding("Value") { Source = propSelEntry, Mode = BindingMode.TwoWay });

            return ctrl;
        }

        /// <summary>
        /// Reports the action as available in every context, without calling nextUpdate.
        /// </summary>
        bool IActionHandler.Update([NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] ActionPresentation presentation, [NotNull] DelegateUpdate nextUpdate)
        {
            return true;
        }
    }
}
