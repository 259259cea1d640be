/*
 * Builds, on a background task, a summary of the settings keys changed in each non-default
 * settings layer, for the activity log. The constructor captures the layer identities and the
 * housekeeping key, then queues PrepareStatisticsData. That method fills one metadata section per
 * layer and publishes the whole list with a single field write. ProcessSolutionStatistics adds the
 * list only after it has been published, so an earlier call simply leaves settings out.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.ActivityTracking;
using JetBrains.ActivityTracking.Sections;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage.DefaultFileStorages;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Settings.Store;
using JetBrains.Threading;
using JetBrains.Util;

#endregion

namespace JetBrains.VsIntegration
{
  [SolutionComponent]
  public class SettingsStatisticProvider : IActivityLogContributorSolutionComponent
  {
    private readonly ISettingsStore mySettingsStore;
    private readonly UserFriendlySettingsLayers myUserFriendlySettingsLayers;
    private readonly UserInjectedSettingsLayers myUserInjectedSettingsLayers;
    private readonly SettingsKey myHousekeepingSettingsKey;
    private readonly UserFriendlySettingsLayer.Identity myAllProductsLayerId;
    private readonly UserFriendlySettingsLayer.Identity myProductGlobalLayerId;
    private readonly UserFriendlySettingsLayer.Identity mySolutionPersonalLayerId;
    private readonly UserFriendlySettingsLayer.Identity mySolutionSharedLayerId;

    /// <summary>
    /// Stays null until the background task finishes. It is written once, as a complete list, and
    /// read without locks.
    /// </summary>
    private ListSection<MetadataSection> mySettingsData = null; 

    public SettingsStatisticProvider(ISettingsStore settingsStore, UserFriendlySettingsLayers userFriendlySettingsLayers, UserInjectedSettingsLayers userInjectedSettingsLayers, GlobalSettings globalSettings, SolutionSettings solutionSettings)
    {
      mySettingsStore = settingsStore;
      myHousekeepingSettingsKey = mySettingsStore.Schema.GetKey<HousekeepingSettings>();

      myUserFriendlySettingsLayers = userFriendlySettingsLayers;
      myUserInjectedSettingsLayers = userInjectedSettingsLayers;
      myAllProductsLayerId = globalSettings.AllProductsLayerId;
      myProductGlobalLayerId = globalSettings.ProductGlobalLayerId;
      mySolutionPersonalLayerId = solutionSettings.SolutionPersonalLayerId;
      mySolutionSharedLayerId = solutionSettings.SolutionSharedLayerId;

      // The task runs off the calling thread. Every field it reads is assigned above, before it is
      // queued.
      ThreadManager.Instance.ExecuteTask(PrepareStatisticsData);
    }

    private void PrepareStatisticsData()
    {
      var layers = myUserFriendlySettingsLayers.AvailableLayers.ToList();
      // With no layers the field stays null, so no settings entry is ever logged.
      if (CollectionUtil.IsEmpty(layers))
        return; // add nothing by now

      var settingsSection = new ListSection<MetadataSection>();
      foreach (var layer in layers)
      {
        if (layer.IsDefault)
          continue; // I don't need empty layer with defaults

        var layerSection = new MetadataSection();
        settingsSection.Add(layerSection);

        layerSection["layer"] = GetLayerString(layer);
        var isInjectedLayer = myUserInjectedSettingsLayers.IsUserInjectedLayer(layer.Id);
        if (isInjectedLayer)
        {
          // Any failure while looking up the hosting layer is swallowed. That layer then has no
          // hosted_in entry, and the rest of the summary still gets built.
          Logger.CatchSilent(
            () =>
              {
                var userInjectedLayer = myUserInjectedSettingsLayers.GetLayerHostingUserInjectedLayer(layer.Id);
                layerSection["hosted_in"] = GetLayerString(userInjectedLayer);
              });
        }

        // Only this layer's non-default mount points are bound, so the snapshot's changed keys are
        // the ones the layer itself sets.
        var mountPoints = layer.SettingsStoreContext.InvolvedMountPoints.Where(mountPoint => (mountPoint.Flags & MountPointFlags.IsDefaultValues) == 0).ToList();
        var result =
          mySettingsStore.BindToMountPoints(mountPoints, null, default(BindToContextFlags))
                        .GetSnapshot(null, null);
        
        // A layer with no changes still keeps its section, with layer (and possibly hosted_in) but
        // no keys entry.
        if (result.ChangedKeys.Count > 0)
        {
          var changedKeys = new StringBuilder();

          foreach (var changedKey in result.ChangedKeys)
            AppendKeyString(changedKey, changedKeys);
          
          layerSection["keys"] = changedKeys.ToString();
        }
      }

      // The barrier keeps the list's contents from becoming visible after the reference, so a
      // reader never sees a half-filled list.
      Thread.MemoryBarrier();

      mySettingsData = settingsSection;
    }

    private void AppendKeyString(SettingsKey settingsKey, StringBuilder stringBuilder)
    {
      // Housekeeping keys, and any key below one, are left out entirely, names included.
      if (settingsKey == myHousekeepingSettingsKey)
        return; // don't even make a statement about name

      var keyStack = new Stack<SettingsKey>();

      // Walking upward pushes the nearest parent first, so popping writes from the root down. For
      // example, key C under B under A becomes "A/B/C".
      for (var parentKey = settingsKey.Parent; parentKey != null; parentKey = parentKey.Parent)
      {
        if (parentKey == myHousekeepingSettingsKey)
          return; // don't even make a statement about name

        keyStack.Push(parentKey);
      }

      // The separator is added only after some text already exists, so skipped keys leave no stray
      // comma.
      if (!StringUtil.IsEmpty(stringBuilder))
        stringBuilder.Append(", ");

      while (!CollectionUtil.IsEmpty(keyStack))
        stringBuilder.AppendFormat("{0}/", keyStack.Pop().LocalName);

      stringBuilder.Append(settingsKey.LocalName);
    }

    private enum LayerType { ALL_PRODUCTS, PRODUCT, SOLUTION_SHARED, SOLUTION_PERSONAL, USER}

    private LayerType GetLayerType(UserFriendlySettingsLayer layer)
    {
      return GetLayerType(layer.Id);
    }

    private LayerType GetLayerType(UserFriendlySettingsLayer.Identity id)
    {
      if (id == myAllProductsLayerId)
        return LayerType.ALL_PRODUCTS;

      if (id == myProductGlobalLayerId)
        return LayerType.PRODUCT;

      if (id == mySolutionSharedLayerId)
        return LayerType.SOLUTION_SHARED;

      if (id == mySolutionPersonalLayerId)
        return LayerType.SOLUTION_PERSONAL;

      return LayerType.USER;
    }

    private string GetLayerString(UserFriendlySettingsLayer layer)
    {
      var layerType = GetLayerType(layer);
      // Known layers are logged by type name. Any other layer is logged as USER_ followed by the
      // hash of its display name, so such layers can be told apart without recording their names.
      return layerType == LayerType.USER ? string.Format("{0}_{1}", layerType, layer.DisplayName.GetHashCode()) : layerType.ToString();
    }

    public void ProcessSolutionStatistics(ActivityLog log)
    {
      // Reading the field once into a local makes the null check and the assignment use the same
      // value.
      var metadataSection = mySettingsData;
      if (metadataSection != null)
        log["settings"] = metadataSection;
    }
  }
}
