using System;
using System.Linq;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

// ReSharper disable CheckNamespace
namespace JetBrains.Application.Settings.UserInterface
{
  [ShellComponent]
  public class UserFriendlySettingsLayers
  {
    // Although it looks strange settings up a metadata property from the outside,
    // we need to access this property (stores web link with info)
    // from ReSharper.ReSharperUI project and don't want to expand the API surface only for the sake of that dependency.
    // NOTE: if you mess with this constant, please also rename it in the aforementioned project: SettingsLayers.HelpWebLink
    public static readonly PropertyId<string> Origin = new PropertyId<string>("Origin");

    /// <summary>
    /// This is assigned before the null checks, so it is set even when the constructor throws.
    /// </summary>
    [NotNull] public readonly ISettingsStore SettingsStore;

    public readonly UserFriendlySettingsLayer DefaultLayer;

    public readonly ListEvents<UserFriendlySettingsLayer> AvailableLayers;

    /// <summary>
    /// flags = 0 hides layers marked IsHiddenFromUserFriendlyLayers.
    /// </summary>
    public UserFriendlySettingsLayers([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, Flags flags = 0)
    {
      SettingsStore = store;

      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (store == null) throw new ArgumentNullException("store");
      
      AvailableLayers = new ListEvents<UserFriendlySettingsLayer>(lifetime, "OptionsContexts");
      // The default layer is added first and never has a lifetime of its own, so it stays in the
      // list for the whole lifetime.
      DefaultLayer = new UserFriendlySettingsLayer(lifetime, new UserFriendlySettingsLayer.Identity(null), store);
      AvailableLayers.Add(DefaultLayer);
      AvailableLayers.BeforeAddRemove.Advise(lifetime, args =>
      {
        // Removing the default layer throws before the removal happens. The acknowledging phase is
        // not checked.
        if (!args.IsAcknowledging && args.IsRemoving && args.Value == DefaultLayer)
          throw new InvalidOperationException("You cannot remove the default Smart Options Context from the options context list.");
      });

      var isIncludeHiddenLayers = (flags & Flags.IncludeHiddenLayers) != 0;

      // View runs for mounts already present and for ones added later. Each layer is removed when
      // its mount's lifetime ends.
      store.MountPoints.MountPoints.View(lifetime, (lifeMount, mount) =>
      {
        // Default-values mounts only supply fallback values, so they never appear as layers of
        // their own.
        if ((mount.Flags & MountPointFlags.IsDefaultValues) != 0)
          return;

        if (!isIncludeHiddenLayers && mount.Metadata.TryGet(IsHiddenFromUserFriendlyLayers))
          return;
        
        AvailableLayers.Add(lifeMount, new UserFriendlySettingsLayer(lifeMount, new UserFriendlySettingsLayer.Identity(mount), store));
      });
    }

    /// <summary>Factually, wrapper function which operates AvailableLayers.</summary>
    [CanBeNull]
    public UserFriendlySettingsLayer TryGetLayerById([NotNull] UserFriendlySettingsLayer.Identity identity)
    {
      if (identity == null) throw new ArgumentNullException("identity");

      // Identity's equality operator compares by mount, so this finds a layer even when it is
      // given a different Identity object for the same mount.
      return AvailableLayers.FirstOrDefault(layer => layer.Id == identity);
    }

    /// <summary>Factually, wrapper function which operates AvailableLayers.</summary>
    [NotNull]
    public UserFriendlySettingsLayer GetLayerById([NotNull] UserFriendlySettingsLayer.Identity identity)
    {
      var layer = TryGetLayerById(identity);
      if (layer == null)
        throw new ArgumentOutOfRangeException("identity", identity, "There is no layer with such an ID.");

      return layer;
    }

    /// <summary>
    /// WPF localization is disabled for this property value!
    /// </summary>
    public static readonly PropertyId<string> DisplayName = new PropertyId<string>("DisplayName");
    public static readonly PropertyId<ImageSource> Icon = new PropertyId<ImageSource>("Icon");

    public static readonly string DefaultLayerOriginText = "Synthetic layer which automatically decides where the settings should be written";

    public static readonly PropertyId<FileSystemPath> DiskFilePath = new PropertyId<FileSystemPath>("DiskFilePath");
    public static readonly PropertyId<bool> IsHiddenFromUserFriendlyLayers = new PropertyId<bool>("IsHiddenFromUserFriendlyLayers");
    public static readonly PropertyId<bool> SettingsLayersProductOptOut = new PropertyId<bool>("SettingsLayersProductOptOut");

    [Flags]
    public enum Flags
    {
      None = 0,
      /// <summary>For security purposes, <see cref="UserFriendlySettingsLayers"/>
      /// hides all layers which has <see cref="IsHiddenFromUserFriendlyLayers"/> = true by default.
      /// This behavior can be overridden to show all layers with this flag.
      /// </summary>
      IncludeHiddenLayers = 0x1
    }
  }
}
