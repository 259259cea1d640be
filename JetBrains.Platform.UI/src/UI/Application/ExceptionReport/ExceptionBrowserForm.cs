/*
 * Shows a window that splits one live collection of reported exceptions into a pending tab and a
 * submitted tab. On the pending tab the user can remove, mute or submit entries to an issue
 * tracker; on the submitted tab they can copy, forget or open them. The constructor builds two
 * status-filtered live views of the shared collection, builds the controls, and then marks Created
 * entries as Read. Each list's selection is copied into a collection property, and those
 * properties drive button enablement, the detail control and the submit call. Submission hands
 * SubmitDone to the service component as its callback. That callback either shows the errors or
 * moves the successful entries to the submitted tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.ExceptionReport;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.UI.ExceptionReport;
using JetBrains.UI.Icons;
using JetBrains.UI.resources;
using JetBrains.UI.Services;
using JetBrains.UI.StatusBar;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.Threading;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class ExceptionBrowserForm : Form
  {
    /// <summary>
    /// Scopes the subscriptions that live until the form is disposed: the Mute button's enablement
    /// flow and the two-way login binding. Dispose terminates it only when disposing is true.
    /// </summary>
    public readonly LifetimeDefinition Disposables = LifetimeEx.EnsureEverTerminated_FreeThreaded(Lifetimes.Define(EternalLifetime.Instance, "ExceptionBrowserForm"), "ExceptionBrowserForm");

    /// <summary>
    /// Set as the last step of the constructor and cleared by both Dispose and OnClosed. SubmitDone
    /// reads it to refresh whichever form is current after asking the component to show the
    /// browser.
    /// </summary>
    public static ExceptionBrowserForm Instance { get; private set; }
    readonly IWin32Window myMainWindow;
    // ReSharper disable MemberCanBePrivate.Global
    public readonly IProperty<LoginInformation> LoginInformationProperty = new Property<LoginInformation>("LoginInformation", default(LoginInformation));
    /// <summary>
    /// Kept as the inverse of the "do not show" checkbox in both directions. SubmitDone reads the
    /// checkbox to decide whether to reopen the browser after a fully successful submission.
    /// </summary>
    public readonly IProperty<bool> ShowBrowserFormAfterSubmission = new Property<bool>("ShowBrowserFormAfterSubmission", false);
    /// <summary>
    /// Holds the rows currently selected in the pending view, replaced with a fresh array by
    /// UpdateExceptionsProperty. Its empty starting value gives Count 0, so every control that
    /// flows from it starts disabled.
    /// </summary>
    readonly IProperty<ICollection<ExceptionData>> myPendingExceptionsProperty = new Property<ICollection<ExceptionData>>("PendingExceptions", EmptyList<ExceptionData>.InstanceList);
    readonly IProperty<ICollection<ExceptionData>> mySubmittedExceptionsProperty = new Property<ICollection<ExceptionData>>("SubmittedExceptions", EmptyList<ExceptionData>.InstanceList);
    /// <summary>
    /// The full shared collection. Removing from it reaches both filtered views through their
    /// AddRemove events.
    /// </summary>
    readonly ICollectionEvents<ExceptionData> myExceptions;
    readonly IIssueTracker myIssueTracker;
    readonly WebProxySettingsReader myProxySettings;
    readonly IThreading myThreading;
    readonly OpensUri myOpensUri;
    readonly Clipboard myClipboard;
    ErrorInfoControl myErrorInfo;
    /// <summary>
    /// Live subset of entries whose status is Created, Muted or Read.
    /// </summary>
    readonly ICollectionEvents<ExceptionData> myPendingExceptions;
    /// <summary>
    /// Live subset of entries whose status is Submited or SubmittedMuted. An entry in
    /// SubmissionInProgress matches neither filter.
    /// </summary>
    readonly ICollectionEvents<ExceptionData> mySubmittedExceptions;

    readonly SubmitToTrackerExceptionReportServiceComponent mySubmitToTrackerExceptionReportServiceComponent;

    AutoSizeTabControl myTabControl;
    SubmittedView mySubmittedView;
    PendingView myPendingView;
    // ReSharper restore MemberCanBePrivate.Global
    CheckBox myDoNotShowAfterSubmissionBox;
    TableLayoutPanel myPendingLayoutPanel;
    TextBox myDescriptionTextBox;

    public ExceptionBrowserForm(IWin32Window mainWindow,
                                [NotNull] ICollectionEvents<ExceptionData> exceptions,
                                [NotNull] IIssueTracker issueTracker,
                                [NotNull] OpensUri opensUri,
                                [NotNull] WebProxySettingsReader proxySettingsReader,
                                IThreading threading,
                                SubmitToTrackerExceptionReportServiceComponent submitToTrackerExceptionReportServiceComponent,
                                [CanBeNull] IApplicationDescriptor applicationDescriptor,
                                ExceptionReportingIconSet exceptionReportingIconSet,
                                IStatusBar statusBar,
                                IThemedIconManager themedIconManager,
                                Clipboard clipboard)
    {
      if (exceptions == null)
        throw new ArgumentNullException("exceptions");
      if (issueTracker == null)
        throw new ArgumentNullException("issueTracker");

      myMainWindow = mainWindow;
      myExceptions = exceptions;
      myIssueTracker = issueTracker;
      myProxySettings = proxySettingsReader;
      myThreading = threading;
      mySubmitToTrackerExceptionReportServiceComponent = submitToTrackerExceptionReportServiceComponent;
      myClipboard = clipboard;
      myOpensUri = opensUri;

      // Lifetime tied to this form. It scopes the filtered views, the list subscriptions and most
      // property flows. Disposables scopes the rest.
      var lifetime = JetBrains.DataFlow.DataFlowEx.DefineWinFormsLifetime(this);

      // Passing each item's Changed event lets the filter be rechecked when an item changes. For
      // example, an entry going from Read to Submited leaves this view and appears in the
      // submitted one, while Read to Muted keeps it here.
      myPendingExceptions = exceptions.WhereEvents(lifetime, e => e.StatusProperty.Value == ExceptionDataStatus.Created || e.StatusProperty.Value == ExceptionDataStatus.Muted ||e.StatusProperty.Value == ExceptionDataStatus.Read, data => data.Changed);
      mySubmittedExceptions = exceptions.WhereEvents(lifetime, e => e.StatusProperty.Value == ExceptionDataStatus.Submited || e.StatusProperty.Value == ExceptionDataStatus.SubmittedMuted, data => data.Changed);

      Text = WindowUtil.PrependCaptionWithProductName("Exception Browser", applicationDescriptor);
      AutoSize = true;
      UiUtil.InitializeForm(this);
      // The controls and list views are built before the status changes below, so the views
      // already exist and receive the Changed notifications those changes raise.
      InitializeForm(lifetime, exceptionReportingIconSet, statusBar, themedIconManager);
      // mark all new exceptions as read
      exceptions.ToList().Where(e => e.StatusProperty.Value == ExceptionDataStatus.Created).ForEach(e => e.StatusProperty.Value = ExceptionDataStatus.Read);

      Instance = this;
    }

    private void InitializeForm(Lifetime lifetime, ExceptionReportingIconSet exceptionReportingIconSet,
                                IStatusBar statusBar, IThemedIconManager themedIconManager)
    {

      // The outer table has two rows: the tab control fills row 0 at 100 percent, and row 1 is
      // sized to the checkbox and Close button.
      Controls.Add(
        new TableLayoutPanel
        {
          Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
        }.With(mainLayoutPanel =>
          {
            mainLayoutPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
            mainLayoutPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
            var mainPanel = new Panel
            {
              Dock = DockStyle.Fill,
              AutoSize = true, 
              AutoSizeMode = AutoSizeMode.GrowAndShrink
            }.With((Panel panel) => mainLayoutPanel.Controls.Add(panel));
            mainLayoutPanel.Controls.Add(
              new TableLayoutPanel {Dock = DockStyle.Fill, AutoSize = true}
                .With(bottomPanel =>
                      {
                        bottomPanel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.Percent, Width = 100 });
                        bottomPanel.ColumnStyles.Add(new ColumnStyle { SizeType = SizeType.AutoSize });
                        bottomPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
                        bottomPanel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
                        // Close works both through DialogResult.Cancel with CancelButton, so
                        // Escape closes the form, and through the explicit Close call in its Click
                        // handler.
                        var closeButton = new Button
                        {
                          Text = StringTable.ExceptionBrowserForm_Close,
                          DialogResult = DialogResult.Cancel,
                          AutoSize = true
                        };

                        myDoNotShowAfterSubmissionBox = new CheckBox
                        {
                          Text = StringTable.ExceptionBrowserForm_Do_Not_Show,
                          Dock = DockStyle.Fill, 
                          Checked = !ShowBrowserFormAfterSubmission.Value
                        };
                        bottomPanel.Controls.Add(myDoNotShowAfterSubmissionBox, 0, 0);
                        // The handler below writes back only when a new value is present. CheckBox
                        // raises CheckedChanged only when Checked actually changes, so the two-way
                        // sync settles after one round instead of looping.
                        myDoNotShowAfterSubmissionBox.CheckedChanged += (sender, args) => ShowBrowserFormAfterSubmission.Value = !myDoNotShowAfterSubmissionBox.Checked;
                        ShowBrowserFormAfterSubmission.Change.Advise(lifetime, showBrowserFormAfterSubmission =>
                          {
                            if (showBrowserFormAfterSubmission.HasNew)
                              myDoNotShowAfterSubmissionBox.Checked = !showBrowserFormAfterSubmission.New;
                          });

                        CancelButton = closeButton;
                        bottomPanel.Controls.Add(closeButton, 1, 0);

                        closeButton.Click += (sender, args) => Close();
                      }), 0, 1);


          myTabControl = new AutoSizeTabControl { Dock = DockStyle.Fill };
          MinimumSize = new System.Drawing.Size(680, 700);

          // The tab indices are fixed here: 0 is pending and 1 is submitted.
          // SelectSubmittedExceptions and OnVisibleChanged select tabs by these numbers.
          myTabControl.TabPages.Add("Pending Exceptions");
          myTabControl.TabPages.Add("Submitted Exceptions");

          InitializePendingPage(lifetime,
                                myTabControl.TabPages[0].With((TabPage page) => { 
                                  page.AutoSize = true; 
                                  page.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                                }), exceptionReportingIconSet, statusBar, themedIconManager);
          InitializeSubmittedPage(lifetime,
                                  myTabControl.TabPages[1].With((TabPage page) =>
          { 
            page.AutoSize = true; 
            page.AutoSizeMode = AutoSizeMode.GrowAndShrink;
          }));

          mainPanel.Controls.Add(myTabControl);
        }));
    }

    /// <summary>
    /// Lays out the submitted page: the list fills row 0, and a flow panel with the copy and forget
    /// buttons sits in row 1.
    /// </summary>
    private void InitializeSubmittedPage(Lifetime lifetime, Control page)
    {
      page.Controls.Add(
        new TableLayoutPanel {Dock = DockStyle.Fill, AutoSize = true}.With(panel =>
          {
            panel.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
            panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
            panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
            panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });

#region SubmittedView
            
            mySubmittedView = new SubmittedView(lifetime, myThreading, myOpensUri, mySubmittedExceptions, myClipboard)
                                { Dock = DockStyle.Fill };
            // Every selection change rebuilds mySubmittedExceptionsProperty from the view's
            // selected rows.
            mySubmittedView.SelectionChanged += delegate
                                                  {
                                                    UpdateExceptionsProperty(mySubmittedView, mySubmittedExceptionsProperty);
                                                  };
            panel.Controls.Add(mySubmittedView.With((SubmittedView view) => {}), 0, 0);
#endregion
            
            panel.Controls.Add(
              new FlowLayoutPanel {AutoSize = true}.With(flowPanel =>
                                           {
                                             flowPanel.Controls.Add(new Button
                                                         {
                                                           Text = StringTable.ExceptionBrowserForm_Copy_To_Clipboard,
                                                           AutoSize = true
                                                         }.With(button =>
                                                                  {
                                                                    button.Click += delegate
                                                                                      {
                                                                                        mySubmittedView.CopySelectedInformation();
                                                                                      };
                                                                  }));
                                             flowPanel.Controls.Add(new Button
                                             {
                                               Text = StringTable.ExceptionBrowserForm_Forget,
                                               AutoSize = true
                                             }.With(button =>
                                                    {
                                                      // Forget removes the selected entries from the
                                                      // shared collection and the view, then recomputes
                                                      // the selection property so the buttons reflect what
                                                      // is now selected.
                                                      button.Click += (sender, args) => { OnRemoveClicked(mySubmittedView); UpdateExceptionsProperty(mySubmittedView, mySubmittedExceptionsProperty);};
                                                    }));

                                             // The whole button panel is enabled only while at
                                             // least one submitted row is selected, and starts
                                             // disabled (false).
                                             mySubmittedExceptionsProperty.FlowInto(lifetime, WinFormsProperty.Create(lifetime, flowPanel, _ => _.Enabled, false), ex => ex.Count > 0);
                                           }), 0, 1);
          }));
    }

    /// <summary>
    /// Lays out the pending page in a single-column table. Row 0 is the list, 1 the detail view, 2
    /// a prompt, 3 the description, 4 the login control, 5 the buttons and 6 a note. SubmitDone
    /// places the error control in row 7 when needed. Cells are given explicitly, so the order of
    /// the Add calls does not decide placement.
    /// </summary>
    private void InitializePendingPage(Lifetime lifetime, Control page, ExceptionReportingIconSet exceptionReportingIconSet,
                                       IStatusBar statusBar, IThemedIconManager iconman)
    {
      page.Controls.Add(
        new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true }.With(panel =>
        {
          myPendingLayoutPanel = panel;
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.Percent, Height = 100 });
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });
          panel.RowStyles.Add(new RowStyle { SizeType = SizeType.AutoSize });

          #region ExceptionInfoControl

          var infoControl = new ExceptionInfoControl(lifetime) {AutoSize = true, Dock = DockStyle.Fill};
          // The detail control shows an entry only when exactly one row is selected. Zero or
          // several selected rows give null.
          myPendingExceptionsProperty.FlowInto(
                               lifetime, 
                               infoControl.ExceptionProperty, 
                               collection => collection.Count != 1 ? null : collection.First());
          panel.Controls.Add(infoControl, 0, 1);
          panel.Controls.Add(new Label
          {
            Text = StringTable.ExceptionBrowserForm_Please_Describe, AutoSize = true
          }, 0, 2);

          #endregion

          #region Description text box

          panel.Controls.Add(
            myDescriptionTextBox = new TextBox {Dock = DockStyle.Fill, Multiline = true, Height = 50, AcceptsReturn = true},
            0,
            3);

          #endregion

          #region Submission panel

          // With RightToLeft flow the first button added sits at the right edge, so the buttons
          // read Submit, Mute, Remove from left to right.
          panel.Controls.Add(
            new FlowLayoutPanel {AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft}
              .With(submitPanel =>
                      {
                        submitPanel.Controls.Add(new Button
                          {
                            Text = StringTable.ExceptionBrowserForm_Remove_Selected,
                            AutoSize = true,
                            Dock = DockStyle.Right
                          }
                                                  .With(button =>
                                                          {
                                                            button.Click += (sender, args) =>
                                                              {
                                                                OnRemoveClicked(myPendingView);
                                                                UpdateExceptionsProperty(myPendingView, myPendingExceptionsProperty);
                                                              };
                                                          }));
                        submitPanel.Controls.Add(new JetBrains.UI.Options.Helpers.Controls.Button("Mute")
                          {
                            Text = StringTable.ExceptionBrowserForm_Mute_Selected,
                            AutoSize = true,
                            Dock = DockStyle.Right
                          }
                                                   .With((JetBrains.UI.Options.Helpers.Controls.Button button) =>
                                                           {
                                                             // Mute is enabled only when the selection holds at
                                                             // least one entry that is not already Muted. For
                                                             // example, selecting two muted rows disables it,
                                                             // while one muted row plus one read row enables it.
                                                             myPendingExceptionsProperty.FlowInto(Disposables.Lifetime, button.IsEnabled_WriteOnly, v => v.Count > 0 && v.Any(ex => ex.StatusProperty.Value != ExceptionDataStatus.Muted));
                                                             button.Click += (sender, args) =>
                                                               {
                                                                 // Muted still matches the pending filter, so the
                                                                 // rows stay in the list. Their Changed events redraw
                                                                 // them with the "[MUTED] " prefix.
                                                                 OnIgnoreClicked();
                                                                 UpdateExceptionsProperty(myPendingView, myPendingExceptionsProperty);
                                                               };
                                                           }));
                        submitPanel.Controls.Add(new Button
                          {
                            Text = StringTable.ExceptionBrowserForm_Submit_Selected,
                            AutoSize = true,
                            Dock = DockStyle.Right
                          }.With(button => { button.Click += (sender, args) => OnSubmitClicked(lifetime, exceptionReportingIconSet, statusBar, iconman); }));
                        // Disabling the panel also disables every button in it, so nothing here
                        // works with an empty selection, whatever each button's own state is.
                        myPendingExceptionsProperty.FlowInto(lifetime, WinFormsProperty.Create(lifetime, submitPanel, _ => _.Enabled, false), ex => ex.Count > 0);
                      }),
            0, 5);

          #endregion

          #region Tracker login form

          panel.Controls.Add(new Label { Text = StringTable.ExceptionBrowserForm_Please_Note, AutoSize = true }, 0, 6);
          panel.Controls.Add(
            new LoginControl(myMainWindow, exceptionReportingIconSet.GetTrackerLoginFormIconSet()) { Dock = DockStyle.Fill, AutoSize = true, IssueTrackerProperty = {Value = myIssueTracker}}
              .With((LoginControl loginControl) => {
                                                     // The binding is added to Disposables.Lifetime, so
                                                     // it keeps LoginInformationProperty and the control
                                                     // in sync until the form is disposed.
                                                     LifetimeEx.Add(Disposables.Lifetime, new PropertyBinding<LoginInformation, LoginInformation>(
                                                         LoginInformationProperty, loginControl.LoginInformationProperty, DataFlowDirection.Both));
              }),
            0, 4);

          #endregion

          // AddItem marks each new row as selected, so rows already present when the view is built
          // are selected before this SelectionChanged handler is attached.
          panel.Controls.Add((myPendingView = new PendingView(lifetime, myThreading, myPendingExceptions) { Dock = DockStyle.Fill })
            .With((PendingView view) =>
                    {
                      view.SelectionChanged += delegate { UpdateExceptionsProperty(view, myPendingExceptionsProperty); };
                      view.KeyDown += OnPendingViewKeyDown;
                    }), 0, 0);

          // Created here but not placed in the layout. SubmitDone adds it to row 7 on failure and
          // removes it on full success.
          myErrorInfo = new ErrorInfoControl {Dock = DockStyle.Fill, AutoSize = true};
          // Resyncs the pending selection property once the form loads. This picks up the rows
          // that were selected before the SelectionChanged handler existed.
          Load += (sender, args) => UpdateExceptionsProperty(myPendingView, myPendingExceptionsProperty);
        }));
    }

    /// <summary>
    /// Delete removes the selected pending entries, as the Remove button does, and Ctrl+A selects
    /// every row.
    /// </summary>
    private void OnPendingViewKeyDown(object sender, KeyEventArgs args)
    {
      if (args.KeyCode == Keys.Delete)
      {
        OnRemoveClicked(myPendingView);
        UpdateExceptionsProperty(myPendingView, myPendingExceptionsProperty);
      }

      if (args.KeyCode == Keys.A && args.Control)
      {
        myPendingView.SelectAll();
      }
    }

    /// <summary>
    /// Switches to the submitted tab, clears its selection, and then selects each row whose tagged
    /// entry is in the given collection.
    /// </summary>
    private void SelectSubmittedExceptions(ICollection<ExceptionData> submittedExceptions)
    {
      myTabControl.SelectedIndex = 1;
      mySubmittedView.Items.Cast<ListViewItem>().ForEach(item => item.Selected = false);
      foreach (var item in mySubmittedView.Items.Cast<ListViewItem>().Where(item => submittedExceptions.Contains((ExceptionData) item.Tag)))
      {
        item.Selected = true;
      }
    }

    /// <summary>
    /// Drops from the pending list view only, not from the shared collection, every row whose
    /// server action reports Success. Rows with a null tag or no server action stay. The first
    /// remaining row is then selected, if any remain.
    /// </summary>
    private void RemoveSubmitted(PendingView pendingView)
    {
      var itemsToRemove = pendingView.Items.Cast<ListViewItem>().Where(item =>
                                                                              {
                                                                                if (item.Tag == null) return false;
                                                                                var serverActionProperty = ((ExceptionData) item.Tag).ServerActionProperty.Value;
                                                                                return serverActionProperty != null
                                                                                       && serverActionProperty.Status == ExceptionSubmissionStatus.Success;
                                                                              })
        .ToList();
      itemsToRemove.ForEach(pendingView.Items.Remove);
      if (pendingView.Items.Count > 0)
      {
        pendingView.Items[0].Selected = true;
      }
    }

    /// <summary>
    /// The selection is copied into a list first, because removing rows changes SelectedItems while
    /// it is being enumerated.
    /// </summary>
    private void OnRemoveClicked(ListView exceptionsView)
    {
      var itemsToRemove = exceptionsView.SelectedItems.Cast<ListViewItem>().ToList();
      foreach (var item in itemsToRemove)
      {
        var ed = item.Tag as ExceptionData;
        // Removing from the shared collection also raises AddRemove for the views. That handler
        // looks rows up with FirstOrDefault and returns when none is found, so the row is removed
        // only once.
        myExceptions.Remove(ed);
        exceptionsView.Items.Remove(item);
      }
    }

    /// <summary>
    /// Sets every entry in the current pending selection to Muted. The first exception ends the
    /// loop and is logged instead of escaping the click handler.
    /// </summary>
    void OnIgnoreClicked()
    {
      try
      {
        foreach (var data in myPendingExceptionsProperty.Value)
        {
          data.StatusProperty.Value = ExceptionDataStatus.Muted;
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Copies the view's selected rows, in selection order, into a new array and assigns it to the
    /// property, so every flow bound to it re-evaluates. For example, three selected rows give a
    /// three-element array with Count 3, which enables the submit panel, and no selection gives an
    /// empty array that disables it.
    /// </summary>
    static void UpdateExceptionsProperty(ListView view, IProperty<ICollection<ExceptionData>> exceptionsProperty)
    {
      var selection = view.SelectedItems;
      var exceptions = new ExceptionData[selection.Count];
      var i = 0;
      foreach (ListViewItem item in selection)
      {
        exceptions[i++] = (ExceptionData) item.Tag;
      }
      exceptionsProperty.Value = exceptions;
    }

    /// <summary>
    /// Mirrors a live collection into list rows tagged with their ExceptionData. It posts work
    /// through threading.Dispatcher whenever InvokeRequired. Subclasses define the columns and how
    /// a row is rendered.
    /// </summary>
    private abstract class ExceptionsView : ListView
    {
      protected abstract void UpdateItemPresentation(ExceptionData data, ListViewItem item);

      protected void InitializeInternal(Lifetime lifetime, IThreading threading, ICollectionEvents<ExceptionData> exceptions)
      {
        exceptions.ForEachItem(
          lifetime, 
          (lt, data) =>
            {
              // item is captured by the closures below and assigned once the row exists, so the
              // Changed handler always redraws the right row.
              ListViewItem item = null;
              var dataCopy = data;
              // Subscribes with the per-item lifetime lt, so the redraw subscription ends when the
              // entry leaves the collection.
              Action adviseChanged = () => data.Changed.Advise(lt, () =>
                                        {
                                          Action updateNodePresentation = () => UpdateItemPresentation(dataCopy, item);
                                          // Changed may fire on another thread, so the redraw is
                                          // posted to the UI dispatcher in that case.
                                          if (InvokeRequired)
                                          {
                                            threading.Dispatcher.BeginInvoke("UpdateNodePresentation", updateNodePresentation);
                                          }
                                          else
                                          {
                                            updateNodePresentation();
                                          }
                                        });
              // When called off the UI thread the row is added later by BeginInvoke, and that
              // deferred call subscribes to Changed itself once the row exists.
              if (InvokeRequired)
              {
                threading.Dispatcher.BeginInvoke("AddNode", () =>
                  {
                    item = AddItem(data);
                    if (item != null) adviseChanged();
                  });
                return;
              }

              item = AddItem(data);
              // A null result means an equal entry already has a row, so no second Changed
              // subscription is made.
              if (item == null) return;
              adviseChanged();
            });
        // Only removals are handled here, because additions arrive through ForEachItem. The row is
        // found by comparing its Tag with Equals.
        exceptions.AddRemove.Advise(lifetime, args =>
                                                {
                                                  if (!args.IsRemoving) return;
                                                  if (InvokeRequired)
                                                  {
                                                    threading.Dispatcher.BeginInvoke("AddRemove", () =>
                                                      {
                                                        var item = Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag.Equals(args.Value));
                                                        if (item == null) return;
                                                        Items.Remove(item);
                                                      });
                                                  }
                                                  else
                                                  {
                                                    var item = Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag.Equals(args.Value));
                                                    if (item == null) return;
                                                    Items.Remove(item);
                                                  }
                                                });
        // Forwards the list's SelectedIndexChanged as SelectionChanged with null event arguments,
        // and only when someone has subscribed.
        SelectedIndexChanged += delegate {
                                           if (SelectionChanged != null)
                                           {
                                             SelectionChanged(this, null);
                                           }
                                         };
      }

      /// <summary>
      /// Returns null, without adding anything, when a row with an equal tag already exists. New
      /// rows start selected, so newly arriving exceptions join the current selection.
      /// </summary>
      ListViewItem AddItem(ExceptionData data)
      {
        if (Items.Cast<ListViewItem>().Any(i => i.Tag.Equals(data)))
          return null;

        var item = new ListViewItem {Tag = data, Selected = true};
        Items.Add(item);
        UpdateItemPresentation(data, item);
        return item;
      }

      public event EventHandler SelectionChanged;
    }

    /// <summary>
    /// Pending list with a summary column and a time column, splitting the width 70 to 30.
    /// </summary>
    private class PendingView : ExceptionsView
    {
      const int SummaryWidth = 70;
      ColumnHeader mySummaryColumn;
      ColumnHeader myTimeColumn;

      public PendingView(Lifetime lifetime, IThreading threading, ICollectionEvents<ExceptionData> exceptions)
      {
        Initialize(lifetime, threading, exceptions);
      }

      void Initialize(Lifetime lifetime, IThreading threading, ICollectionEvents<ExceptionData> exceptions)
      {
        SuspendLayout();
        HideSelection = false;
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = true;
        mySummaryColumn = new ColumnHeader {Name = "Summary", Text = StringTable.PendingView_Initialize_Error_Summary};
        myTimeColumn = new ColumnHeader {Name = "Time", Text = StringTable.PendingView_Initialize_When_Happened};
        Columns.Add(mySummaryColumn);
        Columns.Add(myTimeColumn);
        InitializeInternal(lifetime, threading, exceptions);
        ResumeLayout();
        Height = 180;
      }

      public void UpdateAllItemsPresentation()
      {
        foreach (ListViewItem item in Items)
        {
          var data = (ExceptionData) item.Tag;
          UpdateItemPresentation(data, item);
        }
      }

      /// <summary>
      /// Builds the summary text and one time subitem. For example, a muted entry that happened 3
      /// times shows "[MUTED] " followed by its message, and a second column reading "3 times. Last
      /// time: " plus the relative time, capitalized and indented. A single occurrence shows only
      /// the relative time.
      /// </summary>
      protected override void UpdateItemPresentation(ExceptionData data, ListViewItem item)
      {
        // Clearing first lets this run on every change without piling up extra subitems.
        item.SubItems.Clear();

        var text = string.Empty;
        if (data.StatusProperty.Value == ExceptionDataStatus.Muted) text = "[MUTED] ";
        else if (data.StatusProperty.Value == ExceptionDataStatus.SubmissionInProgress) text = "[In Progress] ";

        text += data.Message;
        item.Text = text;

        var numOfTimes = data.NumberOfTimesHappenedProperty.Value;
        var time = string.Empty;
        if (numOfTimes > 1)
        {
          time = string.Format("{0} times. Last time: ", numOfTimes);
        }
        time += data.WhenLastHappenedProperty.Value.ToRelativeTime();
        item.SubItems.Add(new ListViewItem.ListViewSubItem(item, string.Format("   {0}", time.Capitalize())));
      }

      protected override void OnSizeChanged(System.EventArgs e)
      {
        base.OnSizeChanged(e);
        // Integer percentages of the width minus 5. For example, a width of 505 gives 500*70/100 =
        // 350 for the summary and 500*30/100 = 150 for the time.
        mySummaryColumn.Width = (Width - 5)*SummaryWidth/100;
        myTimeColumn.Width = (Width - 5)*(100 - SummaryWidth)/100;
      }

      public void SelectAll()
      {
        foreach (ListViewItem item in Items)
        {
          item.Selected = true;
        }
      }
    }

    /// <summary>
    /// Orders rows newest submission first by comparing the second item against the first. Every
    /// row's server action value must be non-null for this cast and comparison to succeed.
    /// </summary>
    class WhenSubmittedSorter : IComparer
    {
      #region Implementation of IComparer

      public int Compare(object x, object y)
      {
        var first = (ExceptionData) ((ListViewItem) x).Tag;
        var second = (ExceptionData) ((ListViewItem) y).Tag;
        return second.ServerActionProperty.Value.WhenSubmitted.CompareTo(first.ServerActionProperty.Value.WhenSubmitted);
      }

      #endregion
    }
    
    /// <summary>
    /// Submitted list with summary, result, submission time and occurrence columns. Double-click or
    /// Enter opens the linked issues, and rows are sorted by submission time.
    /// </summary>
    private class SubmittedView : ExceptionsView
    {
      const int ResultWidth = 40;
      const int KeyWidth = 15;
      const int WhenWidth = 20;
      ColumnHeader mySummaryColumn;
      ColumnHeader myResultColumn;
      ColumnHeader myWhenSubmittedColumn;
      ColumnHeader myNumOfTimesHappenedColumn;
      readonly OpensUri myOpensUri;
      readonly Clipboard myClipboard;

      public SubmittedView(Lifetime lifetime, IThreading threading, OpensUri opensUri, ICollectionEvents<ExceptionData> exceptions, Clipboard clipboard)
      {
        myOpensUri = opensUri;
        myClipboard = clipboard;
        Initialize(lifetime, threading, exceptions);
      }

      void Initialize(Lifetime lifetime, IThreading threading, ICollectionEvents<ExceptionData> exceptions)
      {
        SuspendLayout();
        HideSelection = false;
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = true;
        mySummaryColumn = new ColumnHeader {Name = "Summary", Text = StringTable.PendingView_Initialize_Error_Summary};
        myResultColumn = new ColumnHeader {Name = StringTable.SubmittedView_Initialize_Result, Text = StringTable.SubmittedView_Initialize_Result};
        myWhenSubmittedColumn = new ColumnHeader {Name = "When", Text = StringTable.SubmittedView_Initialize_Submitted};
        myNumOfTimesHappenedColumn = new ColumnHeader {Name = "NumOfTimesHappened", Text = "Happened"};
        Columns.Add(mySummaryColumn);
        Columns.Add(myResultColumn);
        Columns.Add(myWhenSubmittedColumn);
        Columns.Add(myNumOfTimesHappenedColumn);
        InitializeInternal(lifetime, threading, exceptions);

        DoubleClick += delegate { OpenSelectedIssues(); };
        KeyDown += (sender, args) => { if (args.KeyCode == Keys.Return) OpenSelectedIssues(); };

        ResumeLayout();
        Height = 180;
        // The sorter is attached after InitializeInternal has added the existing rows, and Sort
        // applies it to them once.
        ListViewItemSorter = new WhenSubmittedSorter();
        Sort();
      }

      /// <summary>
      /// Gathers the issue URIs of the selected entries into a set, so several rows pointing at the
      /// same issue open it only once.
      /// </summary>
      private void OpenSelectedIssues()
      {
        var urisToOpen = new HashSet<Uri>();
        SelectedItems.Cast<ListViewItem>().Select(selectedItem => selectedItem.Tag as ExceptionData).Where(exceptionData => exceptionData != null).Select(exceptionData => exceptionData.ServerActionProperty.Value.IssueUri).Where(uri => !urisToOpen.Contains(uri)).ForEach(uri => urisToOpen.Add(uri));
        urisToOpen.ForEach(uri => myOpensUri.OpenUri(uri));
      }

      /// <summary>
      /// Fills three subitems: the server message, the relative submission time and the occurrence
      /// count. When there is no server result, the first two are empty. A count of 1 reads "1
      /// time" and a count of 2 reads "2 times".
      /// </summary>
      protected override void UpdateItemPresentation(ExceptionData data, ListViewItem item)
      {
        item.SubItems.Clear();
        var text = string.Empty;
        if (data.StatusProperty.Value == ExceptionDataStatus.Muted) text = "[MUTED] ";
        else if (data.StatusProperty.Value == ExceptionDataStatus.SubmissionInProgress) text = "[In Progress] ";

        text += data.Message;
        item.Text = text;

        var numOfTimes = data.NumberOfTimesHappenedProperty.Value;
        var serverResult = data.ServerActionProperty.Value;
        item.SubItems.Add(new ListViewItem.ListViewSubItem(item, serverResult != null ? serverResult.Message : string.Empty));
        item.SubItems.Add(new ListViewItem.ListViewSubItem(item, serverResult != null ? serverResult.WhenSubmitted.ToRelativeTime() : string.Empty));
        item.SubItems.Add(new ListViewItem.ListViewSubItem(item, numOfTimes + " time" + (numOfTimes > 1 ? "s" : "")));
      }

      protected override void OnSizeChanged(System.EventArgs e)
      {
        base.OnSizeChanged(e);
        // The four shares are 25, 20, 40 and 15 percent, which sum to 100. For example, a width of
        // 405 gives 100, 80, 160 and 60 pixels.
        mySummaryColumn.Width = (Width - 5) * (100 - ResultWidth - KeyWidth - WhenWidth)/100;
        myWhenSubmittedColumn.Width = (Width - 5) * WhenWidth / 100;
        myResultColumn.Width = (Width - 5) * ResultWidth / 100;
        myNumOfTimesHappenedColumn.Width = (Width - 5) * KeyWidth / 100;
      }

      /// <summary>
      /// Puts the full rendered text of each selected entry on the clipboard, each followed by a
      /// line break. Any failure is logged silently and the clipboard is left as it was.
      /// </summary>
      public void CopySelectedInformation()
      {
        try
        {
          var stringBuilder = new StringBuilder();
          foreach (ListViewItem item in SelectedItems)
          {
            var ed = (ExceptionData)item.Tag;
            stringBuilder.Append(ed.RenderedException.FullText);
            stringBuilder.AppendLine();
          }
          myClipboard.SetText(stringBuilder.ToString());
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }
    }

    /// <summary>
    /// Disposables is terminated only on explicit disposal, while Instance is cleared in both
    /// cases.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
      {
        Disposables.Terminate();
      }
      Instance = null;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
      base.OnVisibleChanged(e);
      if (!Visible) return;
      // The form switches to the pending tab on becoming visible, but only when there is something
      // pending.
      if (myPendingExceptions.Count == 0) return; // because if we empty we wouldn't know which tab is selected as there's no selection
      myTabControl.SelectedIndex = 0;
    }

    #region Submission

    /// <summary>
    /// Ensures login details exist, then hides the form and hands a snapshot of the selected
    /// pending entries to the service component. Cancelling the login dialog, or returning empty
    /// details from it, aborts without hiding the form. Any exception is logged and not rethrown.
    /// </summary>
    private void OnSubmitClicked(Lifetime lifetime, ExceptionReportingIconSet exceptionReportingIconSet,
                                 IStatusBar statusBar, IThemedIconManager iconman)
    {
      try
      {
        if (LoginInformationProperty.Value.IsEmpty)
        {
          using (var loginForm = new TrackerLoginForm(myIssueTracker, exceptionReportingIconSet.GetTrackerLoginFormIconSet()) { LoginInformation = LoginInformationProperty.Value })
          {
            if (loginForm.ShowDialog(myMainWindow) != DialogResult.OK || loginForm.LoginInformation.IsEmpty)
              return;
            // Storing the new details here also updates the embedded LoginControl through the
            // two-way binding.
            LoginInformationProperty.Value = loginForm.LoginInformation;
          }
        }

        Hide();
        // SubmitDone is the completion callback, and the second lambda reopens the browser through
        // the component. ToArray passes a fixed copy, so later selection changes do not affect the
        // submission.
        mySubmitToTrackerExceptionReportServiceComponent.SubmitExceptions(
          this,
          myDescriptionTextBox.Text,
          lifetime,
          myIssueTracker,
          myThreading,
          myProxySettings,
          LoginInformationProperty.Value,
          myPendingExceptionsProperty.Value.ToArray(),
          SubmitDone,
          args => mySubmitToTrackerExceptionReportServiceComponent.ShowExceptionBrowser(),
          exceptionReportingIconSet,
          statusBar,
          iconman);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Handles the submission result. Empty input does nothing. Each entry must have a non-null
    /// server action value. If any entry failed, the distinct failure messages go into the error
    /// control in row 7 and the pending rows stay. For example, two failures with the same message
    /// show one line. If all succeeded, the error row is cleared, the successful rows leave the
    /// pending list, and they are selected on the submitted tab.
    /// </summary>
    private void SubmitDone(ICollection<ExceptionData> exceptions)
    {
      if (exceptions.IsEmpty()) return;

      var containsError = false;
      IEnumerable<string> errors;
      if (exceptions.Any(data => data.ServerActionProperty.Value.Status != ExceptionSubmissionStatus.Success))
      {
        containsError = true;
        errors = exceptions.Where(data => data.ServerActionProperty.Value.Status != ExceptionSubmissionStatus.Success).Select(data => data.ServerActionProperty.Value.Message).Distinct();
        myErrorInfo.Errors = errors.ToList();
        myPendingLayoutPanel.Controls.Add(myErrorInfo, 0, 7);
      }
      else
      {
        errors = new List<string>();
        myErrorInfo.Errors = new List<string>();
        myDescriptionTextBox.SelectAll();
        // The pending selection property is refreshed before RemoveSubmitted changes the rows, and
        // SelectSubmittedExceptions uses the exceptions passed in rather than this property.
        UpdateExceptionsProperty(myPendingView, myPendingExceptionsProperty);
        RemoveSubmitted(myPendingView);
        SelectSubmittedExceptions(exceptions);
        myPendingLayoutPanel.Controls.Remove(myErrorInfo);
      }
      if (!containsError)
      {
        myDescriptionTextBox.Text = string.Empty;
      }

      // avoid showing the ExceptionBrowser if instructed so, but allow submission errors
      if (containsError || !myDoNotShowAfterSubmissionBox.Checked)
      {
        // After asking the component to show the browser, Instance refers to whichever form is
        // current, if any. That form's rows are redrawn so status prefixes are up to date, and the
        // error list is reapplied. On full success the list is empty, but the control is still
        // placed in row 7.
        mySubmitToTrackerExceptionReportServiceComponent.ShowExceptionBrowser();

        // update errors if panel is shown
        if (ExceptionBrowserForm.Instance != null)
        {
          ExceptionBrowserForm.Instance.myPendingView.UpdateAllItemsPresentation();
          ExceptionBrowserForm.Instance.myErrorInfo.Errors = errors.ToList();
          ExceptionBrowserForm.Instance.myPendingLayoutPanel.Controls.Add(ExceptionBrowserForm.Instance.myErrorInfo, 0, 7);
        }
      }
    }

    #endregion

    /// <summary>
    /// Clearing Instance on close makes later SubmitDone calls skip refreshing this form.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
      ExceptionBrowserForm.Instance = null;
    }
  }
}
