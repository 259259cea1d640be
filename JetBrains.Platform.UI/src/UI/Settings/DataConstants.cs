/*
 * Declares data constants that describe the current settings-layer selection. As a shell
 * component, it also registers rules that derive three of those constants from
 * SelectedUserFriendlySettingsLayers, each rule tied to the component's lifetime. The
 * single-selection constant comes from the list, and the injected-layer constant comes from the
 * single selection. The two host constants resolve one layer that hosts the whole selection. They
 * give null when the selection is empty, when any layer has no host, or when the hosts differ. The
 * nested types box a layer identity under separate type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.UI.Settings {
  [ShellComponent]
  public class DataConstants {
    /// <summary>
    /// Type: <see cref="UserFriendlySettingsLayer.Identity"/>. May be null.</summary>
    public static readonly DataConstant<UserFriendlySettingsLayer.Identity> SingleSelectedUserFriendlySettingsLayer = 
      new DataConstant<UserFriendlySettingsLayer.Identity>("SingleSelectedUserFriendlySettingsLayer");
    /// <summary>
    /// Type: <see cref="UserInjectedSettingsLayer"/>. May be null.</summary>
    public static readonly DataConstant<UserInjectedSettingsLayer> SingleSelectedUserInjectedSettingsLayer = 
      new DataConstant<UserInjectedSettingsLayer>("SingleSelectedUserInjectedSettingsLayer");
    /// <summary>
    /// Type: <see cref="IList{UserFriendlySettingsLayer.Identity}"/>. May be null.</summary>
    public static readonly DataConstant<IList<UserFriendlySettingsLayer.Identity>> SelectedUserFriendlySettingsLayers = 
      new DataConstant<IList<UserFriendlySettingsLayer.Identity>>("SelectedUserFriendlySettingsLayers");
    /// <summary>
    /// Type: <see cref="UserInjectedLayersHostData"/>. May be null.</summary>
    public static readonly DataConstant<UserInjectedLayersHostData> InjectedLayersHost_IncludingHostItself =
      new DataConstant<UserInjectedLayersHostData>("InjectedLayersHost_IncludingHostItself");
    /// <summary>
    /// Type: <see cref="UserInjectedLayersHostData"/>. May be null.</summary>
    public static readonly DataConstant<UserInjectedLayersHostData> InjectedLayersHost_ExcludeHostItself =
      new DataConstant<UserInjectedLayersHostData>("InjectedLayersHost_ExcludeHostItself");

    public DataConstants(Lifetime lifetime, DataContexts dcs, UserInjectedSettingsLayers injections) {
      // Yields the identity only when the list holds exactly one; a null, empty or multi-item list
      // gives null.
      dcs.RegisterDataRule(lifetime, "SelectedUserFriendlySettingsLayers.Single", SingleSelectedUserFriendlySettingsLayer, dc => {
        IList<UserFriendlySettingsLayer.Identity> ids = dc.GetData(SelectedUserFriendlySettingsLayers);
        if (ids == null || !ids.IsSingle()) return null;
        return ids.Single();
      });
      // A selected layer that itself hosts injected layers counts as its own host. Selecting host
      // H together with layer X injected into H gives H; X in H plus Y in K gives null.
      dcs.RegisterDataRule(lifetime, 
        "Injected Settings Layers / Injection Host Layers => Injection Host Layer",
        InjectedLayersHost_IncludingHostItself,
        dc => {
          var idsAll = dc.GetData(SelectedUserFriendlySettingsLayers);
          if (idsAll == null || idsAll.IsEmpty()) return null;
          // Holds the first host found; every later layer must resolve to the same host.
          UserFriendlySettingsLayer.Identity targetHostId = null;
          foreach (var idOne in idsAll) {
            var hostIdForThisOne = injections.IsHostingUserInjectedLayers(idOne)
                                     ? idOne : injections.TryGetLayerHostingUserInjectedLayer(idOne)?.Id;
            if (hostIdForThisOne == null) return null;  // not an auto-injected layer
            if (targetHostId == null) targetHostId = hostIdForThisOne;
            else if (targetHostId != hostIdForThisOne) return null; // different hosts selected
          }

          return new UserInjectedLayersHostData(targetHostId);
        }
      );
      // Unlike the rule above, a host never stands for itself here: every selected layer must be
      // injected into some host, so selecting H alone gives null unless H is itself injected.
      dcs.RegisterDataRule(lifetime,
        "Injected Settings Layers => Injection Host Layer",
        InjectedLayersHost_ExcludeHostItself,
        dc => {
          var idsAll = dc.GetData(SelectedUserFriendlySettingsLayers);
          if (idsAll == null || idsAll.IsEmpty()) return null;
          UserFriendlySettingsLayer.Identity targetHostId = null;
          foreach (var idOne in idsAll) {
            var hostIdForThisOne = injections.TryGetLayerHostingUserInjectedLayer(idOne)?.Id;
            if (hostIdForThisOne == null) return null;  // not an auto-injected layer
            if (targetHostId == null) targetHostId = hostIdForThisOne;
            else if (targetHostId != hostIdForThisOne) return null; // different hosts selected
          }

          return new UserInjectedLayersHostData(targetHostId);
        }
      );
      // Builds on the single-selection rule and wraps the identity only when it names a
      // user-injected layer.
      dcs.RegisterDataRule(lifetime,
        "Settings Layer => User Injected Settings Layer",
        SingleSelectedUserInjectedSettingsLayer,
        dc => {
          UserFriendlySettingsLayer.Identity id = dc.GetData(SingleSelectedUserFriendlySettingsLayer);
          return id == null || !injections.IsUserInjectedLayer(id) ? null : new UserInjectedSettingsLayer(id);
        }
      );
    }

    #region Nested types

    /// <summary>
    /// Boxed host identity, produced by both host rules.
    /// </summary>
    public class UserInjectedLayersHostData : Boxed<UserFriendlySettingsLayer.Identity> {
      public UserInjectedLayersHostData(UserFriendlySettingsLayer.Identity value) : base(value) {
      }
    }

    /// <summary>
    /// Boxed identity of a single selected user-injected layer.
    /// </summary>
    public class UserInjectedSettingsLayer : Boxed<UserFriendlySettingsLayer.Identity> {
      public UserInjectedSettingsLayer(UserFriendlySettingsLayer.Identity value) : base(value) {
      }
    }

    #endregion
  }
}
