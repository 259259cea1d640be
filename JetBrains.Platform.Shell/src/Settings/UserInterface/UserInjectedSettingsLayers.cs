using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Util.Reflection;
using JetBrains.Util.Special;

namespace JetBrains.Application.Settings.UserInterface
{

/// <summary>
/// A component that allows user to inject user-editable customization layers into the settings that were
/// registered by the programmer.
/// </summary>
[ShellComponent]
public class UserInjectedSettingsLayers
{
  /// <summary>
  /// A flag in the <see cref="UserFriendlySettingsLayer.Identity.MetadataOnMount"/> of the mounting point
  /// backing an user-friendly layer that is a valid host for user-injecte layers.
  /// Null and false values are equivalent.
  /// </summary>
  [NotNull] public static readonly PropertyId<bool> IsHostingUserInjections = new PropertyId<bool>("IsHostingUserInjections");

  /// <summary>
  /// A flag in the <see cref="UserFriendlySettingsLayer.Identity.MetadataOnMount"/> of the mounting point
  /// backing an user-friendly layer that is user-injecte layers.
  /// Null and false values are equivalent.
  /// </summary>
  [NotNull] public static readonly PropertyId<bool> IsUserInjected = new PropertyId<bool>("IsUserInjected");

  /// <summary>
  /// A property in the <see cref="UserFriendlySettingsLayer.Identity.MetadataOnMount"/> of the mounting point
  /// backing an user-friendly layer that is user-injecte layers.
  /// Null values not expected. Always specified if <see cref="IsUserInjected"/> is present.
  /// </summary>
  [NotNull] static readonly PropertyId<UserInjectedLayerDescriptor> InjectedLayerDescriptor = new PropertyId<UserInjectedLayerDescriptor>("UserInjectedLayerDescriptor");



  /// <summary>
  /// A descriptor of an user-injecte settings layer: 
  /// </summary>
  [PublicAPI]
  public class UserInjectedLayerDescriptor
  {
    [NotNull] public readonly UserFriendlySettingsLayer.Identity InjectionsHostLayer;

    [NotNull] public readonly InjectedLayerPersistentIdentity Identity;

    [NotNull] public readonly ISettingsStorage InjectedLayerStorage;

    [NotNull] public readonly SettingsStorageMountPoint.MountPath MountingPathInStorage;

    /// <summary>
    /// An external signal fired when the user has requested to delete this user-injected layer entirely.
    /// The settings provider will unmount itself automatically when the user-editable layers collection changes,
    /// no need to call <see cref="SettingsStorageMountPoint.Unmount"/> explicitly via <see cref="InitialMetadata"/>.
    /// However, this signal exists for custom cleanups. Note that it only will be subscribed to for the lifetime
    /// passed to the constructor (so when that lifetime ends, the settings provider will stop enumerating this injected
    /// layer as well).
    /// </summary>
    [NotNull] public readonly ISimpleSignal DeleteRequested;

    [NotNull] public readonly IPropertyBag InitialMetadata;

    public UserInjectedLayerDescriptor([NotNull] Lifetime lifetime, [NotNull] UserFriendlySettingsLayer.Identity injectionsHostLayer, [NotNull] InjectedLayerPersistentIdentity identity, [NotNull] ISettingsStorage injectedLayerStorage, [NotNull] SettingsStorageMountPoint.MountPath mountingPathInStorage, [NotNull] Action FDelete)
    {
      if (injectionsHostLayer == null) throw new ArgumentNullException("injectionsHostLayer");
      if (identity == null) throw new ArgumentNullException("identity");
      if (injectedLayerStorage == null) throw new ArgumentNullException("injectedLayerStorage");
      if (mountingPathInStorage == null) throw new ArgumentNullException("mountingPathInStorage");
      if (FDelete == null) throw new ArgumentNullException("FDelete");
      InjectionsHostLayer = injectionsHostLayer;
      Identity = identity;
      InjectedLayerStorage = injectedLayerStorage;
      MountingPathInStorage = mountingPathInStorage;

      DeleteRequested = new SimpleSignal(lifetime, "DeleteRequested");
      DeleteRequested.Advise(lifetime, FDelete);
      InitialMetadata = new PropertyBag(lifetime, null);
    }
  }





  /// <summary>
  /// An auxiliary type for an user-injected layer descriptor at run-time in the injection provider.
  /// </summary>
  private class UserInjectedLayerRuntimeInfo
  {
    [NotNull] public readonly UserInjectedLayerDescriptor Descriptor;
    [NotNull] public readonly HostingLayerRuntimeInfo HostingLayer;
    public readonly IProperty<ISettingsStorageMountPoint> InjectedMount;

    public readonly IProperty<bool> IsOn;
    public readonly IProperty<double> RelativePriority;

    [NotNull] public readonly InjectedLayerPersistentIdentity Identity;
    public readonly IProperty<string> DisplayName;

    public UserInjectedLayerRuntimeInfo([NotNull] Lifetime lifetime,
      [NotNull] UserInjectedLayerDescriptor descriptor, [NotNull] HostingLayerRuntimeInfo runinfoHost, [NotNull] ILogger logger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (descriptor == null) throw new ArgumentNullException("descriptor");
      if (runinfoHost == null) throw new ArgumentNullException("runinfoHost");
      if (logger == null) throw new ArgumentNullException("logger");
      Descriptor = descriptor;
      Identity = descriptor.Identity;
      HostingLayer = runinfoHost;

      IsOn = new Property<bool>(lifetime, "IsOn", true);
      RelativePriority = new Property<double>(lifetime, "RelativePriority", 0);
      DisplayName = descriptor.InitialMetadata.GetOrCreateProperty(UserFriendlySettingsLayers.DisplayName, "");

      InjectedMount = new Property<ISettingsStorageMountPoint>(lifetime, "InjectedMount");
      Init_ReCreateMount(lifetime, descriptor, runinfoHost.MountPoint, logger);
    }


    private void Init_ReCreateMount(Lifetime lifetime, [NotNull] UserInjectedLayerDescriptor descriptor,
      [NotNull] ISettingsStorageMountPoint mountHost, [NotNull] ILogger logger)
    {
      var priorityHost = mountHost.Priority;
      var isAvailableHost = mountHost.IsAvailable;

      Action FUpdateMount = () =>
      {
        // A negative relative priority takes the mount away entirely. The injected layer is then
        // dropped from the providers, while it stays registered with the host.
        if (RelativePriority.Value < 0)
        {
          // The relative priority of -1 means "do not use that layer even if host is present and on".
          InjectedMount.Value = null;
        }
        else
        {
          // Places the injected layer just above its host: priority = host + |host| * 0.001 *
          // (relative + 1). With a host priority of 100 and a relative priority of 1, this gives
          // 100 + 100 * 0.001 * 2 = 100.2. Relative priorities stay well below 1000, so the layer
          // sits below anything at twice the host's magnitude.
          var priority = priorityHost + Math.Abs(priorityHost) * 0.001 * (RelativePriority.Value + 1);
          // A layer that is off is still mounted, with IsAvailable.Never. It keeps its place in
          // the user-friendly list and can be switched back on.
          var isavailable = IsOn.Value ? isAvailableHost : IsAvailable.Never;
          // Each change of priority or on/off state builds a fresh mount point. Anything keyed by
          // the mount, such as the providers collection and the injected-mount map, drops the old
          // one and adds the new one for the lifetime of that value.
          var mount = new SettingsStorageMountPoint(descriptor.InjectedLayerStorage, descriptor.MountingPathInStorage, MountPointFlags.None, priority, isavailable);
          mount.Metadata.Set(IsUserInjected, true);
          mount.Metadata.Set(InjectedLayerDescriptor, descriptor);
          InjectedMount.Value = mount;
        }
      };
      // The mount is rebuilt only when RelativePriority or IsOn changes. The host's priority and
      // availability are read once, when the mount is first created.
      RelativePriority.Change.Advise_HasNew(lifetime, FUpdateMount);
      IsOn.Change.Advise_HasNew(lifetime, FUpdateMount);
      FUpdateMount();
      // The initial metadata is copied into every new mount and kept in sync both ways for the
      // injection lifetime. Edits made on either side, such as the display name, survive when the
      // mount is recreated.
      InjectedMount.ForEachValue_NotNull(lifetime, (lifeMount, mount) =>
      {
        descriptor.InitialMetadata.Properties.Values.ForEach(propSource =>
          logger.CatchAsAlgorithmError(() =>
          {
              // The untyped bag hands back the property under this id whatever value type it was
              // created with, so a property of another type in the mount's metadata is taken too.
              var propTarget = mount.Metadata.AsUntyped.GetOrCreateProperty(propSource.Id, propSource.GetValue(), null);
              // The reentrancy guard stops an endless echo: a source change sets the target, and
              // the target's change handler would otherwise set the source again.
              var noreenter = new LocalReentrancyGuard();
              propSource.Change.Advise(o => noreenter.TryExecute(() => propTarget.SetValue(propSource.GetValue())), lifetime);
              propTarget.Change.Advise(o => noreenter.TryExecute(() => propSource.SetValue(propTarget.GetValue())), lifetime);
          })
        );
      });
    }


    public override string ToString()
    {
      return string.Format("InjectedLayer({0})", Descriptor.Identity.QuoteIfNeeded());
    }
  }





  /// <summary>
  /// An auxiliary type for a user-injected layer host descriptor at run-time in the injection provider.
  /// </summary>
  private class HostingLayerRuntimeInfo
  {
    [NotNull] public readonly ISettingsStorageMountPoint MountPoint;
    private readonly IThreading myThreading;
    private readonly ILogger myLogger;
    [NotNull] public readonly ICollectionEvents<UserInjectedLayerRuntimeInfo> InjectedLayers;

    private readonly Dictionary<InjectedLayerPersistentIdentity, UserInjectedLayerRuntimeInfo> myMapIdentityToInjectedLayer;

    private readonly IContextBoundSettingsStoreLive mySettingsStore;


    public HostingLayerRuntimeInfo([NotNull] Lifetime lifetime,
      [NotNull] ISettingsStorageMountPoint mount, [NotNull] ISettingsStore store, [NotNull] IThreading threading, [NotNull] ILogger logger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mount == null) throw new ArgumentNullException("mount");
      if (store == null) throw new ArgumentNullException("store");
      if (threading == null) throw new ArgumentNullException("threading");
      if (logger == null) throw new ArgumentNullException("logger");
      MountPoint = mount;
      myThreading = threading;
      myLogger = logger;

      myMapIdentityToInjectedLayer = new Dictionary<InjectedLayerPersistentIdentity, UserInjectedLayerRuntimeInfo>();
      InjectedLayers = new CollectionEvents<UserInjectedLayerRuntimeInfo>(lifetime, "InjectedLayers", new JetHashSet<UserInjectedLayerRuntimeInfo>(), true);

      // Each injected layer can belong to one host only. This check keeps the per-host identity
      // map and the settings index in agreement.
      InjectedLayers.BeforeAddRemove.Advise(lifetime, args =>
      {
        if (args.Value == null) throw new InvalidOperationException("NULL values not allowed.");
        if (args.Value.HostingLayer != this) throw new InvalidOperationException("This injected layer does not belong to this hosting layer.");
      });
      // The dictionary Add fails on a duplicate identity, so two live layers under one host can
      // never share an identity.
      InjectedLayers.ForEachItem(lifetime, (lifeInjected, injected) =>
        myMapIdentityToInjectedLayer.Add(lifeInjected, injected.Descriptor.Identity, injected));


      mySettingsStore = store.BindToMountPoints(lifetime, new ListEvents<ISettingsStorageMountPoint>(lifetime, "UserInjectedHostLayer.MountPoint", new[] { mount }, true),
        PropertyBinding.Null<ISettingsStorageMountPoint>(), BindToContextFlags.IgnoreReadonlyFlag);

      Action FReadSettingsFromMount = () =>
      {
        if (lifetime.IsTerminated) return;
        var datamapIncoming = mySettingsStore.EnumIndexedKeys<InjectedLayerPersistentIdentity, InjectedLayerCustomizationSettingsKey>()
          .ToDictionary(pair => pair.First, pair => pair.Second);
        foreach (var injected in InjectedLayers)
        {
          var data = datamapIncoming.TryGetValue(injected.Descriptor.Identity);
          if (data != null)
          {
            injected.IsOn.Value = data.IsOn;
            // Only positive stored priorities are taken. A zero means none has been allocated yet,
            // so the runtime value is kept.
            if (data.RelativePriority > 0) injected.RelativePriority.Value = data.RelativePriority;
            // An empty stored display name means "not set". The default from the mounting point is
            // kept, so clearing the name in the settings never blanks the runtime name.
            if (!StringUtil.IsEmpty(data.DisplayName)) injected.DisplayName.Value = data.DisplayName;
          }
        }
      };
      var schemakey = store.Schema.GetIndexedKey<InjectedLayerCustomizationSettingsKey>();
      mySettingsStore.Changed.Advise(lifetime, args =>
      {
        if (lifetime.IsTerminated) return;
        if (args.ChangedKeys.Contains(schemakey))
        {
          // A settings change may come in on any thread. The re-read is marshalled through
          // ExecuteOrQueue, and the lifetime check inside the action covers the case where the
          // host has gone away by the time it runs.
          myThreading.ExecuteOrQueue(EternalLifetime.Instance, "SyncToUserInjectedLayerCustomizationSettings", FReadSettingsFromMount);
        }
      });
      // The first read is made straight away, so layers that already exist pick up their saved
      // state before any change notification arrives.
      FReadSettingsFromMount();

      InjectedLayers.ForEachItem(lifetime, (lifeInjected, injected) =>
      {
        // Only IsOn and DisplayName are written back here. RelativePriority is persisted solely by
        // allocation and by reordering, so reading a value from the store never causes it to be
        // written again.
        injected.IsOn.Change.Advise_NoAcknowledgement(lifeInjected, args => mySettingsStore.SetValue((InjectedLayerCustomizationSettingsKey k) => k.IsOn, args.New, new Dictionary<SettingsKey, object> { { schemakey, injected.Identity } }));
        injected.DisplayName.Change.Advise_NoAcknowledgement(lifeInjected, args => mySettingsStore.SetValue((InjectedLayerCustomizationSettingsKey k) => k.DisplayName, args.New, new Dictionary<SettingsKey, object> { { schemakey, injected.Identity } }));
      });

      Func<UserInjectedLayerRuntimeInfo, double> FAllocNextPriority = injected =>
      {
        // The next priority is one above the largest stored priority, or 1 when none are stored.
        // Stored priorities 1, 2 and 5 give 6, so new layers go on top.
        var next = mySettingsStore.EnumIndexedKeys<InjectedLayerPersistentIdentity, InjectedLayerCustomizationSettingsKey>().Select(settings => settings.Second.RelativePriority).Concat(0.0).Max();
        next += 1;

        injected.RelativePriority.Value = next;
        mySettingsStore.SetValue((InjectedLayerCustomizationSettingsKey k) => k.RelativePriority, next, new Dictionary<SettingsKey, object> { { schemakey, injected.Identity } });
        return next;
      };
      InjectedLayers.AddRemove.Advise_Add(lifetime, args =>
      {
        var injected = args.Value;
        var map = new Dictionary<SettingsKey, object> { { schemakey, injected.Identity } };
        // A layer seen before gets its saved state back. A saved priority that isn't positive is
        // replaced with a freshly allocated one, so every registered layer ends up with a priority
        // above zero.
        if (mySettingsStore.IsIndexedKeyDefined(schemakey, map))
        {
          var data = mySettingsStore.GetKey<InjectedLayerCustomizationSettingsKey>(SettingsOptimization.OptimizeDefault, map);
          injected.IsOn.Value = data.IsOn;
          if (!StringUtil.IsEmpty(data.DisplayName)) injected.DisplayName.Value = data.DisplayName;
          if (data.RelativePriority > 0)
            injected.RelativePriority.Value = data.RelativePriority;
          else
            FAllocNextPriority(injected);
        }
        else
        {
          // A layer seen for the first time gets its own indexed key. It starts with the defaults
          // (on, no custom name) and is placed above all existing layers.
          mySettingsStore.CreateIndexedKey<InjectedLayerCustomizationSettingsKey>(map);
          FAllocNextPriority(injected);
        }
      });
      InjectedLayers.ForEachItem(lifetime, (lifeInjected, injected) =>
      {
        // Deleting removes only this layer's customization record from the host settings. The
        // mount itself goes away when the injection lifetime ends.
        injected.Descriptor.DeleteRequested.Advise(lifeInjected, () =>
          mySettingsStore.DeleteIndexedKey(schemakey, new Dictionary<SettingsKey, object>
          {
            { schemakey, injected.Identity }
          })
        );
      });
    }

    public override string ToString()
    {
      return string.Format("HostingLayer({0})", MountPoint.Name.QuoteIfNeeded());
    }

    public void ReorderInjectedLayers([NotNull] UserInjectedLayerRuntimeInfo injectedToMove, ReorderInjectedLayersFlags how, [CanBeNull] UserInjectedLayerRuntimeInfo injectedOther)
    {
      if (injectedToMove == null) throw new ArgumentNullException("injectedToMove");
      if (injectedToMove.HostingLayer != this) throw new ArgumentOutOfRangeException("injectedToMove", injectedToMove, "The layer to move does not belong to this host.");
      if (injectedOther != null && injectedOther.HostingLayer != this) throw new ArgumentOutOfRangeException("injectedOther", injectedOther, "The other layer does not belong to this host.");

      // Priorities are renumbered to 1..N before any positions are computed, so each midpoint
      // falls strictly between two distinct values.
      var arAllPriorities = ReorderInjectedLayers_GetAllPrioritiesConsistent();
      if (arAllPriorities.IsEmpty()) throw new InvalidOperationException("Not expected to be empty at this point.");

      var indexOtherLayer = -1;
      var indexMovingLayer = -1;

      switch (how)
      {
        case ReorderInjectedLayersFlags.MakeFirst:
        case ReorderInjectedLayersFlags.MakeLast:
        case ReorderInjectedLayersFlags.UpOne:
        case ReorderInjectedLayersFlags.DownOne:
          if (injectedOther != null) throw new ArgumentOutOfRangeException("injectedOther", injectedOther, string.Format("The other layer cannot be specified for the {0} reordering.", how));
          for (var i = 0 ; i < arAllPriorities.Count && indexMovingLayer == -1 ; i++)
          {
            if (arAllPriorities[i].B == injectedToMove.Identity)
              indexMovingLayer = i;
          }
          // If the moving layer can't be found, its index stays -1. UpOne then falls through to
          // MakeFirst and DownOne to MakeLast, and the problem is logged without throwing.
          if (indexMovingLayer == -1) myLogger.LogOuterDataException(new Exception("The layer-to-move priority could not be determined."));
          break;
        case ReorderInjectedLayersFlags.PutBefore:
        case ReorderInjectedLayersFlags.PutAfter:
          if (injectedOther == null) throw new ArgumentOutOfRangeException("injectedOther", injectedOther, string.Format("The other layer must be specified for the {0} reordering.", how));
          for (var i = 0 ; i < arAllPriorities.Count && indexOtherLayer == -1 ; i++)
          {
            if (arAllPriorities[i].B == injectedOther.Identity)
              indexOtherLayer = i;
          }
          if (indexOtherLayer == -1) myLogger.LogOuterDataException(new Exception("The other layer priority could not be determined."));
          break;

        default:
          throw new ArgumentOutOfRangeException("how", how, "Unexpected “how” flag value.");
      }

      double prevPriority, nextPriority;
      switch (how)
      {
        case ReorderInjectedLayersFlags.MakeFirst:
          // MakeFirst takes the midpoint between 0 and the lowest priority. With a lowest priority
          // of 1 this gives 0.5, which is still positive as required by the consistency check.
          if (indexMovingLayer == 0) return;
          prevPriority = 0;
          nextPriority = arAllPriorities.First().A;
          break;
        case ReorderInjectedLayersFlags.MakeLast:
          if (indexMovingLayer == arAllPriorities.Count - 1) return;
          prevPriority = arAllPriorities.Last().A;
          // MakeLast takes the midpoint between the highest priority and that value plus 2, which
          // is the highest plus 1. With priorities 1..4 the layer moves to 5.
          nextPriority = prevPriority + 2;
          break;

        case ReorderInjectedLayersFlags.PutBefore:
          if (indexOtherLayer == -1) goto case ReorderInjectedLayersFlags.MakeFirst;
          if (indexOtherLayer == 0)
          {
            prevPriority = 0;
            nextPriority = arAllPriorities.First().A;
          }
          else
          {
            prevPriority = arAllPriorities[indexOtherLayer - 1].A;
            nextPriority = arAllPriorities[indexOtherLayer].A;
          }
          break;
        case ReorderInjectedLayersFlags.PutAfter:
          if (indexOtherLayer == -1) goto case ReorderInjectedLayersFlags.MakeLast;
          if (indexOtherLayer == arAllPriorities.Count - 1)
          {
            prevPriority = arAllPriorities.Last().A;
            nextPriority = prevPriority + 2;
          }
          else
          {
            prevPriority = arAllPriorities[indexOtherLayer].A;
            nextPriority = arAllPriorities[indexOtherLayer + 1].A;
          }
          break;

        case ReorderInjectedLayersFlags.UpOne:
          // UpOne at index 2 with priorities 1, 2, 3 takes the midpoint of indices 0 and 1, which
          // is 1.5. This places the layer between them.
          if (indexMovingLayer <= 1) goto case ReorderInjectedLayersFlags.MakeFirst; // Already first, so MakeFirst.
          prevPriority = arAllPriorities[indexMovingLayer - 2].A;
          nextPriority = arAllPriorities[indexMovingLayer - 1].A;
          break;
        case ReorderInjectedLayersFlags.DownOne:
          // DownOne at index 0 with priorities 1, 2, 3 takes the midpoint of indices 1 and 2,
          // which is 2.5. Indices within two of the end fall back to MakeLast.
          if (indexMovingLayer < 0 || indexMovingLayer >= arAllPriorities.Count - 2) goto case ReorderInjectedLayersFlags.MakeLast; // Already last, so MakeLast.
          prevPriority = arAllPriorities[indexMovingLayer + 1].A;
          nextPriority = arAllPriorities[indexMovingLayer + 2].A;
          break;

        default:
          throw new ArgumentOutOfRangeException("how");
      }

      // Halving intervals makes fractional priorities over time. Any later reorder that finds
      // duplicates, missing records or non-positive values renumbers them to integers first.
      var newPriority = (prevPriority + nextPriority) / 2;

      // Writing to the store fires the store's Changed event, and the synchronisation queued by
      // that event sets the runtime priority for every layer.
      mySettingsStore.SetValue((InjectedLayerCustomizationSettingsKey k) => k.RelativePriority, newPriority, new Dictionary<SettingsKey, object>
        {
          { mySettingsStore.Schema.GetIndexedKey<InjectedLayerCustomizationSettingsKey>(), injectedToMove.Identity },
        });
        // invokes myThreading.ExecuteOrQueue("SyncToUserInjectedLayerCustomizationSettings", FReadSettingsFromMount).

      if (myThreading.Dispatcher.CheckAccess())
        injectedToMove.RelativePriority.Value = newPriority; // If we're reading on the main thread, then write the value immediately, so we don't report a change in viewer back to the source
    }


    /// <summary>
    /// Get all priorities from the underlying settings store, form a list of (priority, identity), sort them
    /// into a list and update priorities in the store to consecutive integers, starting from 1 (since we've
    /// reserved 0 as something to be invalid at the moment; but later we might align
    /// the synchronization-to-the-settings-store code to deal with zeroes by allocating priorities on the fly).
    /// </summary>
    [NotNull] private List<JetTuple<double, InjectedLayerPersistentIdentity>> ReorderInjectedLayers_GetAllPrioritiesConsistent()
    {
      var arAllPriorities = mySettingsStore.EnumIndexedKeys<InjectedLayerPersistentIdentity, InjectedLayerCustomizationSettingsKey>()
        .Select(pair => JetTuple.Of(pair.Second.RelativePriority, pair.First))
        .OrderBy(tuple => tuple.A).ToList();


      // Renumbering happens only when the stored list is found inconsistent. Otherwise the stored
      // priorities, fractional ones included, are used as they are.
      if (!ReorderInjectedLayers_GetAllPrioritiesConsistent_IsConsistent(arAllPriorities))
      {
        // The reordering call is not valid due to un-normalized priorities. Normalize them and thus re-make the sorted list.
        foreach (var injected in InjectedLayers)
        {
          // Live layers that have no stored record are added at their runtime priority, so the
          // renumbered list covers every registered layer.
          var match = BinarySearchUtil.BinarySearch(arAllPriorities, injected.RelativePriority.Value, tuple => tuple.A);
          if (!match.IsHit)
            match.InsertAt(JetTuple.Of(injected.RelativePriority.Value, injected.Identity));
        }

        // This is where the priorities become consecutive integers 1..N in sorted order. Ties keep
        // their relative order from the stable OrderBy.
        for (var i = 0 ; i < arAllPriorities.Count ; i++)
          arAllPriorities[i].A = i + 1;

        var indexschemakey = mySettingsStore.Schema.GetIndexedKey<InjectedLayerCustomizationSettingsKey>();
        var datamapIndex = new Dictionary<SettingsKey, object>();
        foreach (var tuple in arAllPriorities)
        {
          datamapIndex[indexschemakey] = tuple.B;
          // The one dictionary is reused, and its index entry is replaced on each pass before the
          // value is written.
          mySettingsStore.SetValue((InjectedLayerCustomizationSettingsKey k) => k.RelativePriority, tuple.A, datamapIndex);
        }
      }

      return arAllPriorities;
    }

    /// <summary>
    /// Tests if the after-normalization list-of-priorities is consistent for being used for reordering.
    /// If not, report an error and return false.
    /// </summary>
    private bool ReorderInjectedLayers_GetAllPrioritiesConsistent_IsConsistent(List<JetTuple<double, InjectedLayerPersistentIdentity>> arAllPriorities)
    {
      {
        // The first rule: every live injected layer must have a stored priority record.
        var hashRegisteredLayers = new JetHashSet<InjectedLayerPersistentIdentity>(InjectedLayers.Select(layer => layer.Identity));
        arAllPriorities.ForEach(tuple => hashRegisteredLayers.Remove(tuple.B));
        if (!hashRegisteredLayers.IsEmpty())
        {
          var e = new Exception("Some running injected layers are missing a priority record in the settings.");
          myLogger.LogOuterDataException(e);
          return false;
        }
      }

      {
        // The second rule: no priority may be zero or negative, because zero is taken to mean "not
        // allocated".
        var problemLayers = arAllPriorities.Where(tuple => tuple.A <= 0);
        if (problemLayers.Any())
        {
          var e = new Exception("Some running injected layers have nonpositive priorities.");
          myLogger.LogOuterDataException(e);
          return false;
        }
      }

      if (!arAllPriorities.IsEmpty())
      {
        // The third rule: no two neighbours in the sorted list may have equal priorities. Once a
        // tie is seen, null is carried to the end of the list.
        if (arAllPriorities.Aggregate((prev, next) =>
        {
          if (prev == null) return null;
          if (next.A == prev.A)
          {
            var e = new Exception("Two injected layers have the same relative priority.");
            myLogger.LogOuterDataException(e);
            return null;
          }
          return next;
        }) == null)
          return false;
      }
      return true;
    }
  }





  /// <summary>
  /// A value-serializable struct that identifies the injections host,
  /// is just as immutable the same-as <see cref="InjectedLayerPersistentIdentity"/>,
  /// is intended for exposing outside <see cref="UserInjectedSettingsLayers"/> component,
  /// at the same time does not depend on any additional restoration state (unlike msiexec.exe invocation command line,
  /// which, if used as <see cref="InjectedLayerPersistentIdentity"/>, would depend on a restoration state table).
  /// </summary>
  [ValueSerializer(typeof(ValueSerializer))]
  public class InjectedLayerPersistentIdentity : IEquatable<InjectedLayerPersistentIdentity>
  {
    private readonly string myIdentity;

    public InjectedLayerPersistentIdentity([NotNull] string identity)
    {
      // A null or empty identity is rejected. An empty string can't serve as the settings index
      // key.
      if (identity.IsEmpty()) throw new ArgumentNullException("identity"); // empty is not valid either.
      myIdentity = identity;
    }

    public bool Equals(InjectedLayerPersistentIdentity other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(other.myIdentity, myIdentity);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // The exact type is compared, so a subclass instance never equals a base instance.
      if (obj.GetType() != typeof (InjectedLayerPersistentIdentity)) return false;
      return Equals((InjectedLayerPersistentIdentity) obj);
    }

    public override int GetHashCode()
    {
      return myIdentity.GetHashCode();
    }

    public static bool operator ==(InjectedLayerPersistentIdentity left, InjectedLayerPersistentIdentity right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(InjectedLayerPersistentIdentity left, InjectedLayerPersistentIdentity right)
    {
      return !Equals(left, right);
    }

    public override string ToString()
    {
      return myIdentity;
    }



    /// <summary>
    /// Serializes the identity as its bare string so it can be used as the settings index key. An
    /// empty string can't be read back, because the constructor throws.
    /// </summary>
    public class ValueSerializer : ValueSerializerBase<InjectedLayerPersistentIdentity>
    {
      public ValueSerializer() : 
        base((context, identity) => identity.myIdentity,
          (context, s) => new InjectedLayerPersistentIdentity(s))
      {
      }
    }
  }





  /// <summary>
  /// Centrally-managed customization settings common for all kinds of injected layers.
  /// I.e. on/off state and relative priority following their hosting layer.
  /// </summary>
  [SettingsIndexedKey(typeof(InjectedLayersSettingsKey), "Centrally-managed customization of injected layers of this hosting layer, like their on/off state and order. Layer-kind-specific customizations are stored by injection handlers under their own keys.", typeof (InjectedLayerPersistentIdentity))]
  public class InjectedLayerCustomizationSettingsKey
  {
    /// <summary>
    /// The default of 0 means "no priority allocated yet". Positive values set the order among
    /// layers under one host, higher meaning nearer the top.
    /// </summary>
    [SettingsEntry(0, "Relative priority level of this injected layer against its hosting layer.")]
    public double RelativePriority;
    [SettingsEntry(true, "Whether this injected layer is on or off.")]
    public bool IsOn;
    [SettingsEntry("", "A custom display name given to the layer by the user. An empty string means it's not defined and whatever default is on the mounting point should be used.")]
    public string DisplayName;
  }





  /// <summary>
  /// To be used only in the UI, not in automation.
  /// A valid set of user-friendly settings layers that is guaranteed to be fully initialized
  /// (since its collection contains exactly the same-named data as <see cref="UserFriendlySettingsLayers"/> attache to the settings store).
  /// </summary>
  [NotNull] private readonly UserFriendlySettingsLayers myUserFriendlySettingsLayers;

  [NotNull] private readonly Lifetime myLifetime;

  [NotNull] private readonly SettingsStorageMountPoints myRegisteredMounts;

  [NotNull] private readonly SettingsStorageProvidersCollection myProvidersCollection;

  /// <summary>
  /// A list of host layers that are capable of hosting user-injected layers.
  /// Each of them has IsUserLayer == true in <see cref="UserFriendlySettingsLayer"/> users can see.
  /// (Note that the normal layers are not represented as hosts, since they support no injections and are considered hosts trivially).
  /// </summary>
  public readonly CollectionEvents<UserFriendlySettingsLayer> LayersHostingUserInjections;

  private readonly ILogger myLogger;

  [NotNull] private readonly CollectionEvents<HostingLayerRuntimeInfo> myLayersHostingUserInjectionsInternal;

  /// <summary>
  /// Keyed by the current mount of each injected layer. The entry is replaced whenever that layer's
  /// mount is recreated.
  /// </summary>
  [NotNull] private readonly Dictionary<ISettingsStorageMountPoint, UserInjectedLayerRuntimeInfo> myMapInjectedMountToInjectedLayer = new Dictionary<ISettingsStorageMountPoint, UserInjectedLayerRuntimeInfo>();
  [NotNull] private readonly Dictionary<ISettingsStorageMountPoint, HostingLayerRuntimeInfo> myMapHostMountToHostingLayer = new Dictionary<ISettingsStorageMountPoint, HostingLayerRuntimeInfo>();

  public UserInjectedSettingsLayers([NotNull] Lifetime lifetime,
    [NotNull] SettingsStorageMountPoints mounts, [NotNull] ISettingsLogger logging,
    [NotNull] SettingsStorageProvidersCollection providersCollection, [NotNull] ISettingsStore store, [NotNull] IThreading threading)
  {
    myLogger = logging.Logger;
    myLifetime = lifetime;
    myRegisteredMounts = mounts;
    myProvidersCollection = providersCollection;
    LayersHostingUserInjections = new CollectionEvents<UserFriendlySettingsLayer>(lifetime, "LayersHostingUserInjections", new JetHashSet<UserFriendlySettingsLayer>(), true, logging.Logger);
    myUserFriendlySettingsLayers = new UserFriendlySettingsLayers(lifetime, store, UserFriendlySettingsLayers.Flags.None);
    myLayersHostingUserInjectionsInternal = new CollectionEvents<HostingLayerRuntimeInfo>(lifetime, "LayersHostingUserInjections/Internal", new JetHashSet<HostingLayerRuntimeInfo>(), true, logging.Logger);

    Init_AssertValidFlags(lifetime, mounts, logging.Logger);
    // normal mount layers are not represented as (trivially) hosting user-injected layers, so only seek mounting points with specially set flags.
    Init_WatchForHostingLayers(lifetime, mounts, myUserFriendlySettingsLayers, threading, myLogger);
  }


  /// <summary>
  /// Attach the specified user-injected layer descriptor to the settings store as a new mounted layer.
  /// </summary>
  public void RegisterUserInjectedLayer([NotNull] Lifetime lifetimeInjection, [NotNull] UserInjectedLayerDescriptor descriptor)
  {
    if (lifetimeInjection == null) throw new ArgumentNullException("lifetimeInjection");
    if (descriptor == null) throw new ArgumentNullException("descriptor");

    // The host must be a live entry in the internal hosts collection. A mount seen earlier whose
    // hosting flag has since been cleared is rejected.
    var runinfoHost = myMapHostMountToHostingLayer.TryGetValue(GetMountFromLayer(descriptor.InjectionsHostLayer));
    if (runinfoHost == null || !myLayersHostingUserInjectionsInternal.Contains(runinfoHost))
      throw new ArgumentOutOfRangeException("descriptor.InjectionsHostLayer", descriptor.InjectionsHostLayer, "The hosting layer specified is not listed as a valid user injections hosting layer.");
    var lifeHost = myLayersHostingUserInjectionsInternal.GetLifetimeOfItem(myLifetime, runinfoHost);
    // The injection lives only as long as both the caller's lifetime and the host's time in the
    // collection, so removing a host tears down its injected layers.
    var lifeInjection = Lifetimes.CreateIntersection2(myLogger, lifetimeInjection, lifeHost).Lifetime;

    var runinfoInjected = new UserInjectedLayerRuntimeInfo(lifeInjection, descriptor, runinfoHost, myLogger);
    runinfoHost.InjectedLayers.Add(lifeInjection, runinfoInjected);

    runinfoInjected.InjectedMount.ForEachValue_NotNull(lifeInjection, (lifeMountInjected, mountInjected) =>
    {
        // Add to providers.
      myMapInjectedMountToInjectedLayer.Add(lifeMountInjected, mountInjected, runinfoInjected);
      // Adding the mount to the providers makes it part of the settings store. The user-friendly
      // layer lookup just after depends on this having happened first.
      myProvidersCollection.MountPoints.Add(lifeMountInjected, mountInjected);

        // Check that it's also visible in user-friendly mounts.
      var id = new UserFriendlySettingsLayer.Identity(mountInjected);
      var layer = myUserFriendlySettingsLayers.TryGetLayerById(id);
      // This throws inside a mount callback, so the failure shows up at the moment the mount is
      // created or recreated.
      if (layer == null) throw new InvalidOperationException("Expected to see the registered user-injected mount as a user-friendly settings layer, but it's not there.");
    });
  }

  /// <summary>
  /// Whether the specified user-friendly layer is an user-injected one.
  /// </summary>
  public bool IsUserInjectedLayer([NotNull] UserFriendlySettingsLayer.Identity layerPossiblyInjected)
  {
    if (layerPossiblyInjected == null) throw new ArgumentNullException("layerPossiblyInjected");
    return TryGetMountFromLayer(layerPossiblyInjected).IfNotNull(mount =>
      this.myMapInjectedMountToInjectedLayer.ContainsKey(mount));
  }

  /// <summary>
  /// Whether the specified user-friendly layer is a valid host of user-injected layers.
  /// </summary>
  public bool IsHostingUserInjectedLayers([NotNull] UserFriendlySettingsLayer.Identity layerPossiblyHostingInjections)
  {
    if (layerPossiblyHostingInjections == null) throw new ArgumentNullException("layerPossiblyHostingInjections");
    var l = myUserFriendlySettingsLayers.TryGetLayerById(layerPossiblyHostingInjections);
    return l != null && this.LayersHostingUserInjections.Contains(l);
  }

  /// <summary>
  /// Given an user-injected layer, return a user-friendly host layer that supports injecting somehow into this layer.
  /// If the layer specified is not a user-injected layer, return null.
  /// </summary>
  [CanBeNull] public UserFriendlySettingsLayer TryGetLayerHostingUserInjectedLayer([NotNull] UserFriendlySettingsLayer.Identity layerPossiblyInjected)
  {
    if (layerPossiblyInjected == null) throw new ArgumentNullException("layerPossiblyInjected");
    return TryGetMountFromLayer(layerPossiblyInjected).IfNotNull(mountInjected =>
      myMapInjectedMountToInjectedLayer.TryGetValue(mountInjected)).IfNotNull(runinfo =>
        myUserFriendlySettingsLayers.TryGetLayerById(new UserFriendlySettingsLayer.Identity(runinfo.HostingLayer.MountPoint)));
  }

  /// <summary>
  /// Given an user-injected layer, return a user-friendly host layer that supports injecting somehow into this layer.
  /// If the layer specified is not a user-injected layer, throw an exception.
  /// </summary>
  [NotNull] public UserFriendlySettingsLayer GetLayerHostingUserInjectedLayer([NotNull] UserFriendlySettingsLayer.Identity layerInjected)
  {
    if (layerInjected == null) throw new ArgumentNullException("layerInjected");
    var mountInjected = GetMountFromLayer(layerInjected);
    var runinfo = myMapInjectedMountToInjectedLayer.TryGetValue(mountInjected);
    if (runinfo == null) throw new ArgumentOutOfRangeException("layerInjected", layerInjected, "This is not a user-injected layer, so it does not have the hosting layer.");
    
    var layer = myUserFriendlySettingsLayers.TryGetLayerById(new UserFriendlySettingsLayer.Identity(runinfo.HostingLayer.MountPoint));
    if (layer == null) throw new InvalidOperationException("The hosting settings layer could not be looked up by its ID.");
    return layer;
  }

  private void Init_WatchForHostingLayers(Lifetime lifetime, SettingsStorageMountPoints mounts, UserFriendlySettingsLayers layers, IThreading threading, ILogger logger)
  {
    mounts.MountPoints.ForEachItem(lifetime, (lifeMount, mount) =>
    {
      // A hidden mounting point is skipped whatever its hosting flag says.
      if (mount.Metadata.TryGet(UserFriendlySettingsLayers.IsHiddenFromUserFriendlyLayers))
        return; // A Hidden mounting point hosts no user injected settings layers. No need to watch for them.

      // A mount counts as a host only while its IsHostingUserInjections flag is true. Clearing the
      // flag ends the host lifetime along with every layer injected into it.
      mount.Metadata.GetOrCreateProperty(IsHostingUserInjections).WhenTrue(lifeMount, lifeIsWith =>
      {
        this.myLayersHostingUserInjectionsInternal.Add(lifeIsWith, new HostingLayerRuntimeInfo(lifeIsWith, mount, layers.SettingsStore, threading, logger));
      });
    });

    myLayersHostingUserInjectionsInternal.ForEachItem(lifetime, (lifeHost, host) => myMapHostMountToHostingLayer.Add(lifeHost, host.MountPoint, host));

    // The public host list mirrors the internal one as user-friendly layers. GetLayerById expects
    // each host mount to be known to the user-friendly layers.
    myLayersHostingUserInjectionsInternal.FlowInto(lifetime, LayersHostingUserInjections, runinfo => layers.GetLayerById(new UserFriendlySettingsLayer.Identity(runinfo.MountPoint)));
  }

  private void Init_AssertValidFlags(Lifetime lifetime, SettingsStorageMountPoints mounts, ILogger logger)
  {
    mounts.MountPoints.ForEachItem(lifetime, (lifeMount, mount) =>
    {
      var meta = mount.Metadata;
      Action FAssertIndividualFlags = () =>
      {
        // A single mount may not be both an injected layer and a host. This is only logged as an
        // assertion and is not enforced.
        if (meta.TryGet(IsUserInjected) && meta.TryGet(IsHostingUserInjections))
        {
          var e = new Exception("The mounting point cannot at the same time be user-mounted and list mounted layers.");
          logger.LogAssertion(e);
        }
      };
      meta.GetOrCreateProperty(IsHostingUserInjections).Change.Advise_HasNew(lifeMount, FAssertIndividualFlags);
      meta.GetOrCreateProperty(IsUserInjected).Change.Advise_HasNew(lifeMount, FAssertIndividualFlags);
    });
  }



  [NotNull] public List<UserFriendlySettingsLayer> GetAllUserInjectedLayers()
  {
    // Layers whose relative priority is negative have no mount and are left out of the result.
    return myLayersHostingUserInjectionsInternal
      .SelectMany(host => host.InjectedLayers.SelectNotNull(runinfo => runinfo.InjectedMount.Value))
      .Select(mount => myUserFriendlySettingsLayers.GetLayerById(new UserFriendlySettingsLayer.Identity(mount)))
      .ToList();
  }

  /// <summary>
  /// Provided the layer is hosting user-injected layers, returns all of the user-injected layers (including disabled ones and ones not present on disk).
  /// The layers are returned in order of precedence, starting from the bottom layers and advancing upwards, similarly to <see cref="ISettingsStore.Schema.ScopeLayers"/>.
  /// </summary>
  [NotNull] public IList<UserFriendlySettingsLayer> GetUserInjectedLayersFromHost([NotNull] UserFriendlySettingsLayer.Identity layerHost)
  {
    if (layerHost == null) throw new ArgumentNullException("layerHost");
    // The default layer has no characteristic mount, so it can never be a host.
    if (layerHost.CharacteristicMount == null) throw new ArgumentOutOfRangeException("layerHost", layerHost, "This is the default layer. It cannot be hosting user-injected layers.");

    var mountLayerHost = GetMountFromLayer(layerHost);
    var runinfo = myMapHostMountToHostingLayer.TryGetValue(mountLayerHost);
    if (runinfo == null) throw new ArgumentOutOfRangeException("layerHost", layerHost, "This is not a layer hosting user-injected layers.");
    return runinfo.InjectedLayers
      .SelectNotNull(injectedruninfo => injectedruninfo.InjectedMount.Value)
      .OrderBy(injectedmount => injectedmount.Priority)
      .Select(injectedmount => myUserFriendlySettingsLayers.GetLayerById(new UserFriendlySettingsLayer.Identity(injectedmount)))
      .ToList();
  }

  public void DeleteUserInjectedLayer([NotNull] UserFriendlySettingsLayer.Identity layerInjected)
  {
    if (layerInjected == null) throw new ArgumentNullException("layerInjected");
    var mountInjected = GetMountFromLayer(layerInjected);
    var runinfo = myMapInjectedMountToInjectedLayer.TryGetValue(mountInjected);
    if (runinfo == null) throw new ArgumentOutOfRangeException("layerInjected", layerInjected, "This is not a user-injected layer, and it cannot be deleted via this function.");
    // Firing the signal runs both the descriptor's own delete action and the removal of the host's
    // settings record.
    runinfo.Descriptor.DeleteRequested.Fire();
  }

  /// <summary>
  /// Turns the specified user-injected layer either on or off.
  /// Based on the desired parameter: if true, turn on; if false, turn off; if null, switch to the opposite value.
  /// Return whether the layer is on after the operation.
  /// </summary>
  public bool TurnInjectedLayerOnOff([NotNull] UserFriendlySettingsLayer.Identity layerInjected, bool? desired)
  {
    if (layerInjected == null) throw new ArgumentNullException("layerInjected");
    var mountInjected = GetMountFromLayer(layerInjected);
    var runinfo = myMapInjectedMountToInjectedLayer.TryGetValue(mountInjected);
    if (runinfo == null) throw new ArgumentOutOfRangeException("layerInjected", layerInjected, "This is not a user-injected layer.");
    // A null desired value toggles the current state. Any change is then written to the host
    // settings by the IsOn subscription.
    runinfo.IsOn.Value = desired ?? !runinfo.IsOn.Value;
    return runinfo.IsOn.Value;
  }

  /// <summary>
  /// Returns whether this injected layer is ON.
  /// </summary>
  public bool IsInjectedLayerOn([NotNull] UserFriendlySettingsLayer.Identity layerInjected)
  {
    if (layerInjected == null) throw new ArgumentNullException("layerInjected");
    var mountInjected = GetMountFromLayer(layerInjected);
    var runinfo = myMapInjectedMountToInjectedLayer.TryGetValue(mountInjected);
    if (runinfo == null) throw new ArgumentOutOfRangeException("layerInjected", layerInjected, "This is not a user-injected layer.");
    return runinfo.IsOn.Value;
  }



  [CanBeNull]
  private static ISettingsStorageMountPoint TryGetMountFromLayer(UserFriendlySettingsLayer.Identity idlayer)
  {
    return idlayer.CharacteristicMount;
  }

  [NotNull]
  private static ISettingsStorageMountPoint GetMountFromLayer(UserFriendlySettingsLayer.Identity idlayer)
  {
    var mount = TryGetMountFromLayer(idlayer);
    if (mount == null) throw new InvalidOperationException("The layer does not have a characteristic mounting point.");
    return mount;
  }



  public bool CanReorderInjectedLayers([NotNull] UserFriendlySettingsLayer.Identity layerToMove, ReorderInjectedLayersFlags how)
  {
    return true;
  }

  public void ReorderInjectedLayers([NotNull] UserFriendlySettingsLayer.Identity layerToMove, ReorderInjectedLayersFlags how, [CanBeNull] UserFriendlySettingsLayer.Identity other = null)
  {
    if (layerToMove == null) throw new ArgumentNullException("layerToMove");
    var mountLayerToMove = GetMountFromLayer(layerToMove);
    var runinfoMove = myMapInjectedMountToInjectedLayer.TryGetValue(mountLayerToMove);
    if (runinfoMove == null) throw new ArgumentOutOfRangeException("layerToMove", layerToMove, "This is not a user-injected layer.");

    var runinfoHost = runinfoMove.HostingLayer;

    UserInjectedLayerRuntimeInfo runinfoOther = null;
    if (other != null)
    {
      var mountOther = GetMountFromLayer(other);
      runinfoOther = myMapInjectedMountToInjectedLayer.TryGetValue(mountOther);
      if (runinfoOther == null) throw new ArgumentOutOfRangeException("other", other, "This is not a user-injected layer.");
      // Both layers must be under the same host, because priorities are compared only among the
      // layers of one host.
      if (runinfoOther.HostingLayer != runinfoHost) throw new ArgumentOutOfRangeException("other", other, "The other injected layer belongs to the different injection host than the layer to move.");
    }

    runinfoHost.ReorderInjectedLayers(runinfoMove, how, runinfoOther);
  }



  /// <summary>
  /// A notification sent when moving a layer to another position.
  /// </summary>
  public enum ReorderInjectedLayersFlags
  {
    MakeFirst = 0,
    MakeLast = 1,
    PutBefore = 2,
    PutAfter = 3,
    UpOne = 4,
    DownOne = 5,
  }
}

}
