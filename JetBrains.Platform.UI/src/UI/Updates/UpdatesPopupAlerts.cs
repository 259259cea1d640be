/*
 * Shows a modal window of pending updates whenever the user activity monitor reports a context
 * switch. ShowUnreadUpdates gathers due updates from categories eligible for notifications and
 * prefers product updates over plugin updates. It snoozes the chosen updates and passes them to
 * ShowUnreadUpdates_Window, which builds a form with a heading, one view per update and two
 * buttons. Every shown update is snoozed before the window opens, and the skip button snoozes the
 * same set again with a ten-year span.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Components;
using JetBrains.UI.Controls;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.resources;
using JetBrains.UI.RichText;
using JetBrains.Util;
using DockStyle = System.Windows.Forms.DockStyle;
using FlowDirection = System.Windows.FlowDirection;

namespace JetBrains.UI.Updates
{
  [ShellComponent]
  public class UpdatesPopupAlerts
  {
    public UpdatesPopupAlerts(Lifetime lifetime, UserActivityMonitor userActivityMonitor, UpdatesManager updatesManager, IApplicationDescriptor product, [System.Runtime.InteropServices.Optional] IMainWindow mainWindow, OpensUri opensUri, JetPopupMenus jetPopupMenus)
    {
      // The subscription lasts as long as lifetime. The services are captured here and passed on
      // each time, because the component keeps no fields.
      userActivityMonitor.UserContextSwitch.Advise(lifetime, () => ShowUnreadUpdates(updatesManager, product, mainWindow, opensUri, jetPopupMenus));
    }

    public void ShowUnreadUpdates(UpdatesManager updatesManager, IApplicationDescriptor product, [CanBeNull] IMainWindow mainwin, OpensUri opensUri, JetPopupMenus jetPopupMenus)
    {
      var upman = updatesManager;
      var now = DateTime.UtcNow;
      // An update is due when its AdvertiseAfter time is at or before the current UTC time.
      // Updates from categories that are not eligible for notifications are dropped before that
      // test.
      var updates = upman.Categories.Values
        .Where(cat => cat.IsEligibleForNotifications())
        .SelectMany(cat => cat.UpdateInfos)
        .Where(upinfo => upinfo.AdvertiseAfter.Value <= now)
        .ToList();
      // When nothing is due, no window is shown and nothing is snoozed.
      if (updates.Count == 0)
        return;
      var catProduct = upman.Categories.ShellProductCategory;
      var updatesProduct = updates.Where(upinfo => upinfo.Category == catProduct).ToList();
      var updatesPlugins = updates.Where(upinfo => upinfo.Category != catProduct).ToList();

      List<UpdateInfoContainer> updatesToShow;
      string header;
      // Product updates win. With 2 product updates and 3 plugin updates due, only the 2 product
      // ones are shown and snoozed, and the plugin ones stay unsnoozed for a later switch.
      if (updatesProduct.Count > 0)
      {
        updatesToShow = updatesProduct;
        // The plural or singular text is picked by count, and the product name is formatted into
        // it.
        header = string.Format(updatesProduct.Count > 1 ? StringTable.UpdAreNewProductVersionsAvailable : StringTable.UpdIsNewProductVersionAvailable, product.ProductName);
      }
      else if (updatesPlugins.Count > 0)
      {
        updatesToShow = updatesPlugins;
        header = updatesPlugins.Count > 1 ? StringTable.UpdAreNewPluginVersionsAvailable : StringTable.UpdIsNewPluginVersionAvailable;
      }
      else
      {
        // Not reachable while updates is non-empty, because every item lands in one of the two
        // lists, so at least one of them has an element.
        throw new InvalidOperationException("Invalid state.");
      }

      // Snoozing happens before the dialog opens, so it applies whichever way the window is
      // closed.
      updatesToShow.ForEach(upinfo => upinfo.Snooze());
      ShowUnreadUpdates_Window(updatesToShow, header, product, mainwin, opensUri, jetPopupMenus);
    }


    static void ShowUnreadUpdates_Window([NotNull] IEnumerable<UpdateInfoContainer> updates, [NotNull] string header, IApplicationDescriptor product, [CanBeNull] IMainWindow mainwin, OpensUri opensUri, JetPopupMenus jetPopupMenus)
    {
      if (updates == null) throw new ArgumentNullException("updates");
      if (header == null) throw new ArgumentNullException("header");
      // The using block disposes the form after the modal ShowDialog call returns.
      using (Form window = new Form()
      {
        Text = WindowUtil.PrependCaptionWithProductName("Updates"), Icon = product.ProductIcon, Width = 512,
        FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new System.Drawing.Size(512, 100), MaximumSize = new System.Drawing.Size(512, 500)
      })
      {
        TableLayoutPanel grid;
        {
          window.Controls.Add(grid = JetBrains.UI.Options.Helpers.Controls.CreateGrid());
          grid.AddRowChild(0, new BorderedPanel(new RichTextHeading("Automatic Updates", header)) {FillColor = SystemColors.ControlLightLight, BorderColor = SystemColors.ControlDark, BorderWidth = new Padding(0, 0, 0, 1), Padding = new Padding(0, 0, 0, 1)});
          TableLayoutPanel gridUpdates;
          // The middle row holds the update views and scrolls on its own, while MaximumSize caps
          // the form itself at 500 pixels tall.
          grid.AddRowChild(100, gridUpdates = new TableLayoutPanel() { AutoSize = true, AutoScroll = true, Dock = DockStyle.Fill, AutoSizeMode = AutoSizeMode.GrowAndShrink});

          // One view is created per update and added as a row of that panel.
          updates.Select(upinfo => upinfo.CreateViewWinForms(opensUri, jetPopupMenus)).ForEach(view => gridUpdates.AddRowChild(0, view));

          TableLayoutPanelColored bottomPanel;
          grid.AddRowChild(0, new BorderedPanel(bottomPanel = new TableLayoutPanelColored(SystemColors.ControlLightLight) {Padding = new Padding(5, 0, 5, 0)}) {FillColor = SystemColors.ControlLightLight, BorderColor = SystemColors.ControlDark, BorderWidth = new Padding(0, 1, 0, 0), Padding = new Padding(0, 1, 0, 0)});
          bottomPanel.AddColumnChild(100, new Spacer());
          var buttonAdvOkLater = new Button() {Size = new Size(100, 23), Text = "Show me later", Margin = new Padding(2, 7, 2, 7), Dock = DockStyle.Fill, DialogResult = DialogResult.Ignore};
          bottomPanel.AddColumnChild(0, buttonAdvOkLater);
          buttonAdvOkLater.Click += (sender, args) => window.Close();
          // Making this the CancelButton lets Escape close the window the same way, leaving the
          // earlier snooze as the only effect.
          window.CancelButton = buttonAdvOkLater;

          // Materialized once, so the skip handler snoozes exactly the updates that were displayed
          // without enumerating the caller's sequence again later.
          var updatesCopy = updates.ToArray();
          var buttonAdvCancel = new Button() { Size = new Size(100, 23), Text = "Skip this update", Margin = new Padding(2, 7, 2, 7), Padding = new Padding(0), Dock = DockStyle.Fill, DialogResult = DialogResult.Cancel};
          bottomPanel.AddColumnChild(0, buttonAdvCancel);
          buttonAdvCancel.Click += delegate
          {
            // 3650 days is about ten years. This is applied on top of the snooze already done in
            // ShowUnreadUpdates.
            updatesCopy.ForEach(u => u.Snooze(TimeSpan.FromDays(3650)));
            window.Close();
          };
        }
        // Blocks until a button or the window frame closes the form.
        window.ShowDialog(mainwin);
      }
    }
  }
}
