/*
 * Builds the Updates options page as a WinForms table: a download permission checkbox bound to the
 * settings context, a separator, then the list of available updates. The constructor only hands
 * its services to InitView_WinForms, which creates the root grid, ties its disposal to the page
 * lifetime, and calls InitView_Settings and then InitView_Updates, so rows appear in call order.
 * Updates are gathered from categories eligible for notifications and split into the shell
 * product's updates and all others, which are shown as plugin updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.UI.Options;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Resources;
using JetBrains.UI.resources;
using JetBrains.Util;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Application;
using DialogResult = System.Windows.Forms.DialogResult;

namespace JetBrains.UI.Updates
{
  using Controls = JetBrains.UI.Options.Helpers.Controls;

  public class UpdatesPage : AOptionsPage
  {
    public const string Pid = "Updates";
    /// <summary>
    /// Registration metadata used by the component that adds the page; Pid is both this page id and
    /// the id given to the base constructor.
    /// </summary>
    public static readonly OptionsPageAttribute OptionsPageAttribute = new OptionsPageAttribute(Pid, "Updates", typeof(OptionsThemedIcons.Updates))
    {
      ParentId = "Environment",
      HelpKeyword = "Reference__Options__Environment__Updates"
    };

    /// <summary> All options page components that contain updatable properties. </summary>
    private readonly List<IPropertyBinding> myBindingsSettings = new List<IPropertyBinding>();

    #region Constructors

    public UpdatesPage(Lifetime lifetime, UpdatesManager updatesman, FontsManager fontsman,
      IApplicationDescriptor product, OpensUri opensUri, JetPopupMenus jetPopupMenus, OptionsSettingsSmartContext context) 
      : base(lifetime, Pid)
    {
      InitView_WinForms(lifetime, fontsman, product, updatesman, opensUri, jetPopupMenus, context);
    }

    #endregion

    #region Initialization

    private static Font GetTextFont(FontsManager fontsman)
    {
      // The dialog font value is cast to a WinForms Font because this view is built from WinForms
      // controls.
      return (Font) fontsman.DialogFont.Value;
    }

    private static void InitView_Settings(Lifetime lifetime, TableLayoutPanel grid, OptionsSettingsSmartContext context)
    {
      CheckBoxDisabledNoCheck cbEnabled;
      Controls.AddRowChild(grid, 0, cbEnabled = new CheckBoxDisabledNoCheck(StringTable.UpdAllowDownloadCheckbox));
      Controls.Label lblComment;
      Controls.AddRowChild(grid, 0, lblComment = new Controls.Label(StringTable.UpdAllowDownloadComment, FontStyle.Italic));
      // Indents the comment relative to the checkbox above it.
      lblComment.Margin += Controls.IndentF;

      // For the page lifetime, the checkbox's logical checked state is linked to
      // IsDownloadUpdateDataAllowed through the smart context.
      context.SetBinding(lifetime, (UpdatesMangerSettings s) => s.IsDownloadUpdateDataAllowed, cbEnabled.CheckedLogicallyProperty);
    }

    private static void InitView_Updates(TableLayoutPanel grid,
      IApplicationDescriptor product, UpdatesManager updatesman, OpensUri opensUri, JetPopupMenus jetPopupMenus)
    {
      Controls.AddRowChild(grid, 0, new Controls.SectionHeading(string.Format(StringTable.UpdProductUpdates, product.ProductName)));

      var updates = updatesman.Categories.Values
                  .Where(cat => cat.IsEligibleForNotifications())
                  .SelectMany(cat => cat.UpdateInfos)
                  .ToList();

      // With no eligible updates at all, the page shows one italic notice and creates no updates
      // grid.
      if (updates.Count == 0)
      {
        Controls.AddRowChild(grid, 0, new Controls.Label(StringTable.UpdNoUpdatesAvailable, FontStyle.Italic));
        return;
      }


      UpdatesCategory catProduct = updatesman.Categories.ShellProductCategory;
      // Matching is by reference against ShellProductCategory, which may be null; every update
      // that does not match goes to the plugin list.
      var updatesProduct = updates.Where(upd => upd.Category == catProduct).ToList();
      var updatesPlugins = updates.Where(upd => upd.Category != catProduct).ToList();

      TableLayoutPanel gridUpdates;
      // Added with row weight 100 while the other rows use 0, and AutoScroll lets it scroll when
      // the update views exceed its size.
      Controls.AddRowChild(grid, 100, gridUpdates = new TableLayoutPanel
                                                              {
                                                                AutoSize = false,
                                                                AutoScroll = true,
                                                                Dock = DockStyle.Fill,
                                                                AutoSizeMode = AutoSizeMode.GrowAndShrink
                                                              });

      // Every update view, product or plugin, goes into the nested gridUpdates and is built by the
      // update container with the URI opener and popup menus it needs.
      Action<UpdateInfoContainer> addUpdateControl = upd =>
        {
          Controls.AddRowChild(gridUpdates, 0, upd.CreateViewWinForms(opensUri, jetPopupMenus));
        };

      if (updatesProduct.Count != 0)
      {
        updatesProduct.ForEach(addUpdateControl);
      }
      else
      {
        // Reached only when updates exist but none belong to the product category.
        Controls.AddRowChild(grid, 0, new Controls.Label(string.Format(StringTable.UpdNoUpdatesAvailableForProduct, product.ProductName), FontStyle.Italic));
      }

      // Show plugin updates, if any are available.
      if (updatesPlugins.Count > 0)
      {
        Controls.AddRowChild(grid, 0, new Controls.SectionHeading(StringTable.UpdPluginUpdates));
        updatesPlugins.ForEach(addUpdateControl);
      }

      // Row to "hold" the updates and prevent the product versions from expanding (with children auto-sizing, the child
      // controls will be given maximum available space, then expand to their size.
      Controls.AddRowChild(gridUpdates, 100, new Spacer());
    }

    private void InitView_WinForms(Lifetime lifetime, FontsManager fontsman, 
      IApplicationDescriptor product, UpdatesManager updatesman, OpensUri opensUri, JetPopupMenus jetPopupMenus, OptionsSettingsSmartContext context)
    {
      var grid = Controls.CreateGrid();
      lifetime.AddDispose(grid);
      grid.Font = GetTextFont(fontsman);
      grid.Padding = new Padding(6, 6, 1, 3);
      // Assigning Control makes the grid the page's content.
      Control = grid;

      InitView_Settings(lifetime, grid, context);

      // Separator row between the settings block and the updates block.
      Controls.AddRowChild(grid, 0, Controls.Separator.DefaultHeight);

      InitView_Updates(grid, product, updatesman, opensUri, jetPopupMenus);
    }

    #endregion

    #region Options page handling

    public override bool OnOk()
    {
      // The base handling runs before each binding copies its target value back to its source, and
      // the page then always returns true.
      base.OnOk();

      foreach (var binding in this.myBindingsSettings)
      {
        binding.CopyTargetToSource();
      }

      return true;
    }

    #endregion
  }
}
