/*
 * Fills a fixed bank of menu slots with copy targets for the settings layer selected in the data
 * context, and carries out the copy when a slot is chosen. Each handler takes its slot number from
 * its action ID. AnalyzeThis maps that number onto the non-default layers sorted by priority. It
 * decides whether the slot is hidden, is the source layer itself, is a copy target, or becomes a
 * "Show All Layers" entry. Update and Execute both run that analysis. A target picked directly, or
 * through ShowMoarDialog, leads to CopyTo, which writes to the target only when its dialog is
 * confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Threading;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.Application.Communication;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.UI.Options.OptionsDialog2;
using JetBrains.UI.CrossFramework;
using JetBrains.DataFlow;
using JetBrains.Util;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using MessageBox = JetBrains.Util.MessageBox;

namespace JetBrains.UI.Settings
{
  using Controls = System.Windows.Controls;
  /// <summary>
  /// One handler type serves twenty action IDs, 00 to 19; the constructor receives the ID it is
  /// created for, and ParseActionIndex turns the two-digit suffix into the slot number.
  /// </summary>
  [ActionHandler(new[]
  {
    "CopyLayerToLayer.Item.00", "CopyLayerToLayer.Item.01", "CopyLayerToLayer.Item.02", "CopyLayerToLayer.Item.03",
    "CopyLayerToLayer.Item.04", "CopyLayerToLayer.Item.05", "CopyLayerToLayer.Item.06", "CopyLayerToLayer.Item.07",
    "CopyLayerToLayer.Item.08", "CopyLayerToLayer.Item.09", "CopyLayerToLayer.Item.10", "CopyLayerToLayer.Item.11",
    "CopyLayerToLayer.Item.12", "CopyLayerToLayer.Item.13", "CopyLayerToLayer.Item.14", "CopyLayerToLayer.Item.15",
    "CopyLayerToLayer.Item.16", "CopyLayerToLayer.Item.17", "CopyLayerToLayer.Item.18", "CopyLayerToLayer.Item.19"
  })]
  public class CopyLayerToLayer_Item_XXAction : IActionHandler
  {
    internal static readonly string myActionPrefix = "CopyLayerToLayer.Item.";
    // Width of the zero-padded index suffix. ComposeActionIndex pads to it and ParseActionIndex
    // rejects any other length, so it must match the two-digit IDs listed in the attribute.
    internal static readonly int myActionSuffixLength = 2;
    private readonly string myActionId;
    // Zero-based position of this slot in the list returned by GetAllLayers.
    private readonly int myActionIndex;

    public CopyLayerToLayer_Item_XXAction([NotNull] string sActionId)
    {
      if (sActionId == null)
      {
        throw new ArgumentNullException("sActionId");
      }
      this.myActionId   = sActionId;
      this.myActionIndex = ParseActionIndex(sActionId);
    }

    [NotNull]
    private static string ComposeActionIndex(int index)
    {
      // Builds the ID for a slot index with the format string "00": index 7 gives
      // "CopyLayerToLayer.Item.07". An index of 100 would give three digits, which
      // ParseActionIndex would reject.
      return myActionPrefix + index.ToString(new string('0', myActionSuffixLength));
    }

    private static int ParseActionIndex([NotNull] string sActionId)
    {
      if (sActionId == null)
      {
        throw new ArgumentNullException("sActionId");
      }

      // The prefix match ignores case, so "copylayertolayer.item.03" is accepted as slot 3.
      if (!sActionId.StartsWith(myActionPrefix, StringComparison.OrdinalIgnoreCase))
      {
        throw new ArgumentOutOfRangeException("sActionId", sActionId, "Not our action.");
      }

      // For "CopyLayerToLayer.Item.05", the remainder after the 22-character prefix is "05". It
      // passes the length check and parses to 5.
      string indexText = sActionId.Substring(myActionPrefix.Length);

      if (indexText.Length != myActionSuffixLength)
      {
        throw new ArgumentOutOfRangeException("sActionId", sActionId, "The action index is of a wrong length.");
      }

      int index;

      if (!int.TryParse(indexText, out index))
      {
        throw new ArgumentOutOfRangeException("sActionId", sActionId, "Could not parse action index out of the action ID.");  
      }

      return index;
    }

    // Outcome of AnalyzeThis for one slot: hidden, the selected source layer itself, a copy
    // target, or the entry that opens the full layer dialog.
    private enum ActionDisposition
    {
      None,
      LayerSource,
      LayerTarget,
      Moar,
    }

    // Classifies this slot against the source layer. For the two layer outcomes it hands back the
    // layer at the slot index; layer is null for None and Moar.
    private void AnalyzeThis(
      [CanBeNull] UserFriendlySettingsLayer.Identity source, 
      [NotNull]   UserFriendlySettingsLayers       layerman, 
      [NotNull]   IActionManager                   actionman,
                  out ActionDisposition            disposition,
                  out UserFriendlySettingsLayer    layer)
    {
      // With no source layer, every slot is hidden.
      if (source == null)
      {
        disposition = ActionDisposition.None;
        layer       = null;
        return;
      }

      var allLayers = GetAllLayers(layerman);
      // Slots past the last layer are hidden: with three layers, slots 03 and up get None.
      if (myActionIndex > allLayers.Count - 1)
      {
        disposition = ActionDisposition.None;
        layer       = null;
        return;
      }

      // True when the action manager has no action for the next index, which makes this the last
      // slot. For slot 19 that lookup is "CopyLayerToLayer.Item.20", which is not among the IDs in
      // the attribute.
      bool hideProhibitedLayers = actionman.TryGetAction(ComposeActionIndex(myActionIndex + 1)) == null;

      // The last slot becomes the Show All Layers entry instead of a layer. With 25 layers, slots
      // 00 to 18 show layers 0 to 18, and slot 19 opens the dialog that reaches the rest. With 5
      // layers, slot 19 was already hidden by the range check above, so no entry appears.
      if (hideProhibitedLayers && myActionIndex - 1 < allLayers.Count)
      {
        disposition = ActionDisposition.Moar;
        layer       = null;
        return;
      }

      var layerSource = allLayers[myActionIndex];
      // The slot holding the selected layer is marked LayerSource, so it can be listed but not
      // used as a target.
      disposition     = layerSource.Id == source ? ActionDisposition.LayerSource : ActionDisposition.LayerTarget;
      layer           = layerSource;
    }

    private static readonly string StringUnavailable = "Unavailable";
    private static readonly string StringMoar        = "Show All Layers";

    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var layerman   = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
      var userInjected = PlatformObsoleteStatics.Instance.GetComponent<UserInjectedSettingsLayers>();
      var actionman  = PlatformObsoleteStatics.Instance.GetComponent<IActionManager>();

      var sourceId = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);

      ActionDisposition disposition;
      UserFriendlySettingsLayer layerTarget;
      AnalyzeThis(sourceId, layerman, actionman, out disposition, out layerTarget);

      string caption = null;
      if (layerTarget != null)
      {
        caption = layerTarget.DisplayName.Value;
        // Layers injected by the user are indented by four spaces in the caption.
        if (userInjected.IsUserInjectedLayer(layerTarget.Id))
        {
          caption = "    " + caption;
        }
      }

      // The source slot stays visible but returns false, so it is listed without being actionable.
      // The Show All Layers entry returns true.
      switch (disposition)
      {
        case ActionDisposition.None:
          presentation.Text    = StringUnavailable;
          presentation.Visible = false;
          return false;
        case ActionDisposition.LayerSource:
          presentation.Text    = caption;
          presentation.Visible = true;
          return false;
        case ActionDisposition.LayerTarget:
          presentation.Text    = caption;
          presentation.Visible = true;
          return true;
        case ActionDisposition.Moar:
          presentation.Text    = StringMoar;
          presentation.Visible = true;
          return true;
        // Reached only for a value outside the four members; the slot is logged and hidden rather
        // than throwing.
        default:
          Logger.LogException(new Exception("Unexpected disposition."));
          presentation.Text    = StringUnavailable;
          presentation.Visible = false;
          return false;
      }
    }

    [NotNull]
    private static IList<UserFriendlySettingsLayer> GetAllLayers([NotNull] UserFriendlySettingsLayers layerman)
    {
      if (layerman == null)
      {
        throw new ArgumentNullException("layerman");
      }
      
      // Default layers are dropped and the rest are sorted by ascending Priority. Slot indexes and
      // the dialog list both rely on this order, so changing it moves every slot's target.
      return layerman.AvailableLayers.Where(x => !x.IsDefault).OrderBy(x => x.Priority).ToList();
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var layerman   = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
      var actionman  = PlatformObsoleteStatics.Instance.GetComponent<IActionManager>();

      var webProxySettingsReader = PlatformObsoleteStatics.Instance.GetComponent<WebProxySettingsReader>();
      var threading     = PlatformObsoleteStatics.Instance.GetComponent<IThreading>();
      var product       = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();

      var sourceId = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);

      ActionDisposition disposition;
      UserFriendlySettingsLayer layerTarget;
      // The analysis is repeated here, so the outcome reflects the layers and selection at the
      // moment of execution.
      AnalyzeThis(sourceId, layerman, actionman, out disposition, out layerTarget);

      switch (disposition)
      {
        case ActionDisposition.None:
          MessageBox.ShowError("Cannot copy layer settings here.");
          break;
        case ActionDisposition.LayerSource:
          MessageBox.ShowError("Cannot copy layer settings into the same layer.");
          break;
        case ActionDisposition.LayerTarget:
          // sourceId is non-null on this path, because AnalyzeThis returns None for a null source.
          CopyTo(layerman.GetLayerById(sourceId), layerTarget, layerman, webProxySettingsReader, threading, product);
          break;
        case ActionDisposition.Moar:
          ShowMoarDialog(layerman.GetLayerById(sourceId), layerman, webProxySettingsReader, threading, product);
          break;
        default: throw new ArgumentOutOfRangeException();
      }
    }

    // Modal window listing every non-default layer, so a target can be picked when the menu slots
    // are not enough. Choosing one closes this window and continues in CopyTo.
    private void ShowMoarDialog(
      [NotNull] UserFriendlySettingsLayer layerFrom, 
      [NotNull] UserFriendlySettingsLayers layerman,
                WebProxySettingsReader webProxySettingsReader, IThreading threading, IApplicationDescriptor product)
    {
      var root   = new Controls.Grid { Margin = new Thickness(8.0) };
      var window = new Window
      {
        Title      = WindowUtil.PrependCaptionWithProductName("Copy Settings from Layer to Layer", product),
        Width      = 600.0, 
        Height     = 400.0, 
        Content    = root,
        Background = SystemColors.ControlBrush
      };

      // Grid rows, top to bottom: this caption, the list in a star-sized row that takes the spare
      // height, then the buttons.
      root.AddRowChild(null, new RichTextPresenter(new RichText.RichText("Copy _settings from layer ")
        .Append(layerFrom.DisplayName.Value, new RichText.TextStyle(Drawing.FontStyle.Bold))
        .Append(" to layer:", RichText.TextStyle.Default)){ Margin = new Thickness(8) }
      );

      var list = new TreeListView();
      root.AddRowChild("*", new Controls.Border
      {
        Child = list, 
        Margin = new Thickness(8), 
        BorderThickness = new Thickness(1), 
        BorderBrush = SystemColors.ControlDarkBrush,
      });

      list.ItemsSource = GetAllLayers(layerman);
      list.AllowMultiselect = false;

      list.Columns.Add(new TreeListViewColumn 
      {
        CellTemplate = new DataTemplate().SetTemplate<UserFriendlySettingsLayer, UIElement>((lifetime, layer, _) =>
        {
          var textBlock = new Controls.TextBlock();
          layer.DisplayName.FlowInto<string>(lifetime, textBlock, Controls.TextBlock.TextProperty);

          // The source layer stays in the list but is greyed out; the IsEnabled binding on the
          // Copy button keeps it from being chosen.
          if (layer == layerFrom)
          {
            textBlock.Foreground = SystemColors.GrayTextBrush;
          }

          return textBlock;
        })
      });

      var buttons = new Controls.StackPanel
      {
        Orientation = Controls.Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
      };
      root.AddRowChild(null, buttons);

      var buttonCopy = new Controls.Button
      {
        IsDefault = true,
        Content = "_Copy",
        MinWidth = 75,
        MinHeight = 23,
        Margin = new Thickness(8),
        Command = new DelegateCommand(() =>
        {
          var layerTo = list.SelectedItem as UserFriendlySettingsLayer;
          if (layerTo == null)
            return;
          // This window is closed before CopyTo opens its own modal dialog.
          window.Close();
          CopyTo(layerFrom, layerTo, layerman, webProxySettingsReader, threading, product);
        }, null),
      };
      buttons.AddChild(buttonCopy);

      list.IsSelectedItemsPropertyActive = true;
      // Copy is enabled only when exactly one item is selected, that item is a layer, and it is
      // not the source layer. The command itself also returns early without a selected layer.
      list.SelectedItemsProperty.FlowInto<IList<object>, bool>(EternalLifetime.Instance, buttonCopy, UIElement.IsEnabledProperty,
        objects => objects.IsSingle() && objects.OfType<UserFriendlySettingsLayer>().IsSingle() && !Equals(objects.Single(), layerFrom));

      buttons.AddChild(
        new Controls.Button
        {
          IsCancel  = true,
          Content   = "Cancel",
          MinWidth  = 75,
          MinHeight = 23,
          Margin    = new Thickness(8),
          Command   = new DelegateCommand(window.Close, null)
        });

      window.ShowDialog();
    }

    private void CopyTo([NotNull] UserFriendlySettingsLayer layerFrom, [NotNull] UserFriendlySettingsLayer layerTo,
        [NotNull] UserFriendlySettingsLayers layerman,
        WebProxySettingsReader webProxySettingsReader, IThreading threading, IApplicationDescriptor product)
    {
      // Everything built inside is tied to this lambda's lifetime, which ends once the dialog has
      // closed and any write has finished.
      Lifetimes.Using(lifetime =>
      {
        var sourcemodel = new SettingsSourceModel(lifetime, layerman.SettingsStore, webProxySettingsReader);
        // Points the source model at layerFrom in the settings store, with reading defaults from
        // the source switched off.
        sourcemodel.SelectedSource.Value = SettingsSourceModel.SourceKind.Store;
        sourcemodel.Store.SelectedStore.Value = sourcemodel.Store.AvailableStores.GetLayerById(layerFrom.Id);
        sourcemodel.Store.IsReadingDefaultsFromSource.Value = false;
        var copyModel = new CopySettingsDialogModel(lifetime, sourcemodel, false, threading, webProxySettingsReader);
        var window = new CopySettingsDialog();
        var uidata = new CopySettingsDialogUidata(lifetime, copyModel,
          "Copy To", layerFrom.DisplayName.Value + " → " + layerTo.DisplayName.Value, OptionsThemedIcons.CopySettingsLarge.Id);

        window.DataContext = uidata;
        // The copy dialog is parented to whatever window is active.
        window.Owner       = WindowUtil.GetActiveWindow();
        window.Icon        = product.ProductIcon.ToAvalonImageSource();

        bool? result = window.ShowDialog();
        // Cancelling, or closing without a result, skips the write to layerTo.
        if (result != true) return;
        uidata.WriteToLayer(layerTo);
      });
    }
  }
}
