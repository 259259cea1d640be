/*
 * Wraps one settings mount point, or no mount for the synthetic Smart layer, as a layer a user can
 * choose. It gives the layer a name, a priority, a live settings context to read and write
 * through, and origin, display-name and icon properties backed by metadata. The constructor sets
 * Id first and derives every other member from it. For a real mount, the context combines that
 * mount with the default-values mounts and keeps the list in step as mounts come and go. Identity
 * compares layers by their mount and orders them by kind, priority and name.
 */
using System;
using System.Linq;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Extension;

// ReSharper disable CheckNamespace
namespace JetBrains.Application.Settings.UserInterface
{
  public class UserFriendlySettingsLayer
  {
    /// <summary>
    /// A layer without a mount is the default one and is always named Smart.
    /// </summary>
    public string Name
    {
      get
      {
        if (Id.CharacteristicMount == null)
          return "Smart";
        return Id.CharacteristicMount.Name;
      }
    }

    public bool IsDefault
    {
      get { return Id.CharacteristicMount == null; }
    }

    public readonly IContextBoundSettingsStoreLive SettingsStoreContext;

    public readonly Identity Id;

    /// <summary> May be calculated lazily, __not computed immediately__.</summary>
    public readonly IProperty<string> OriginText;

    public readonly double Priority;

    /// <summary> Synonym of <code>Id.CharacteristicMount.Metadata</code>. Never null. </summary>
    public readonly IPropertyBag Metadata;

    /// <summary>
    /// WPF localization is disabled for this <see cref="IProperty"/>!
    /// </summary>
    public readonly IProperty<string> DisplayName;

    public readonly IProperty<ImageSource> Icon;

    /// <summary>
    /// Id must be assigned first because IsDefault, used below, reads it.
    /// </summary>
    internal UserFriendlySettingsLayer([NotNull] Lifetime lifetime, Identity id, ISettingsStore store)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      
      Id = id;
      SettingsStoreContext = ContextFromIdentity(lifetime, id, store);
      Priority = PriorityFromIdentity(lifetime, id);

      // The default layer has no mount, so it gets a private bag bound to this lifetime. Other
      // layers share the mount's own metadata, so values set here are stored on the mount.
      var metadata = id.CharacteristicMount != null
                    ? id.CharacteristicMount.Metadata
                    : new PropertyBag(lifetime);
      Metadata = metadata;
      OriginText = Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.Origin, (string)null);
      // Only the default layer gets a fixed origin text; for a mount, the origin is whatever its
      // metadata holds.
      if (IsDefault)
        OriginText.Value = UserFriendlySettingsLayers.DefaultLayerOriginText;

      DisplayName = new Property<string>(lifetime, "LayerDisplayName", "");
      // The display name converts in both directions. An empty stored value shows Name, and
      // entering Name stores an empty string. So for a mount named Global the metadata stays empty
      // until a different name, such as Team, is entered and stored as is.
      PropertyBinding.CreateBidirectional(
        lifetime,
        Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.DisplayName, (string)null),
        DisplayName,
        s => s.IsEmpty() ? Name : s,
        s => s == Name ? "" : s);

      Icon = new Property<ImageSource>(lifetime, "LayerIcon", null);
      PropertyBinding.CreateBidirectional(
        lifetime,
        Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.Icon, (ImageSource)null),
        Icon);
    }

    [NotNull]
    private static IContextBoundSettingsStoreLive ContextFromIdentity([NotNull] Lifetime lifetime, [NotNull] Identity id, [NotNull] ISettingsStore store)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (id == null) throw new ArgumentNullException("id");
      if (store == null) throw new ArgumentNullException("store");

      // The default layer binds to the whole application-wide context.
      if (id.CharacteristicMount == null)
        return store.BindToContextLive(lifetime, ContextRange.ApplicationWide);

      // The characteristic mount is placed first, ahead of the default-values mounts.
      var mountsForContext = new ListEvents<ISettingsStorageMountPoint>(lifetime, "UserFriendlySettingsLayer.SettingsContext.MountsLive")
      {
        id.CharacteristicMount
      };

      // Add default values mounts sorted properly
      mountsForContext.AddRange(store.MountPoints.EnumMountPointsLiveOrdered.Where(mount => (mount.Flags & MountPointFlags.IsDefaultValues) != 0));

      // Track insert / remove to the enlisted mounts.
      store.MountPoints.MountPoints.AddRemove.Advise(lifetime, args =>
      {
        if (args.IsAcknowledging)
          return;

        var mount = args.Value;
        // Only default-values mounts are tracked, so other mounts never join this list.
        if ((mount.Flags & MountPointFlags.IsDefaultValues) == 0)
          return;

        // The slot is found by mount priority. An added mount is inserted there, and a removed one
        // is dropped only when the search hits an entry with the same priority.
        var search = mountsForContext.BinarySearch(mount.Priority, m => m.Priority);
        if (args.IsAdding)
          search.InsertAt(mount);
        else if (search.IsHit)
          mountsForContext.RemoveAt(search.HitIndex);
      });

      var customContext = store.BindToMountPoints(lifetime,
        mountsForContext,
        new Property<ISettingsStorageMountPoint>(lifetime, "UserFriendlySettingsLayer.SettingsContext.LastWideMount", id.CharacteristicMount));

      customContext.IsIgnoringReadonlyFlag = true;

      return customContext;
    }

    private static double PriorityFromIdentity([NotNull] Lifetime lifetime, [NotNull] Identity id)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (id == null) throw new ArgumentNullException("id");

      // A mount's own priority is used; the default layer gets the fixed synthetic Smart priority.
      return id.CharacteristicMount != null ? id.CharacteristicMount.Priority : SettingsStorageMountPointPriorityClasses.SyntheticPriorityOfSmartLayer;
    }

    public override string ToString()
    {
      return string.Format("SettingsLayer({0})", Name.QuoteIfNeeded());
    }

    /// <summary>
    /// Two identities are equal when their mounts are equal by object.Equals. As a result, all
    /// mountless identities are equal and hash to zero.
    /// </summary>
    public class Identity: IEquatable<Identity>, IComparable<Identity>
    {
      [CanBeNull]
      public readonly ISettingsStorageMountPoint CharacteristicMount;

      public Identity([CanBeNull] ISettingsStorageMountPoint characteristicMount)
      {
        CharacteristicMount = characteristicMount;
      }

      #region equality

      public bool Equals(Identity other)
      {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        return Equals(other.CharacteristicMount, CharacteristicMount);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Because of the exact-type check, an instance of a derived type never equals an Identity.
        if (obj.GetType() != typeof(Identity)) return false;
        return Equals((Identity)obj);
      }

      public override int GetHashCode()
      {
        return CharacteristicMount != null
               ? CharacteristicMount.GetHashCode()
               : 0;
      }

      /// <summary>
      /// object.Equals handles null on either side before calling Equals, so two null identities
      /// compare equal.
      /// </summary>
      public static bool operator ==(Identity left, Identity right)
      {
        return Equals(left, right);
      }

      public static bool operator !=(Identity left, Identity right)
      {
        return !Equals(left, right);
      }

      #endregion

      #region IComparable<T>

      int IComparable<Identity>.CompareTo(Identity other)
      {
        int cmp;
        // false sorts before true, so identities with a mount come before the mountless one. Ties
        // are broken by lower priority first, then by name ignoring case; for example, priorities
        // 10 and 20 give -1.
        cmp = (CharacteristicMount == null).CompareTo(other.CharacteristicMount == null);
        if (cmp != 0) return cmp;
        if (CharacteristicMount == null) return 0;
        cmp = CharacteristicMount.Priority.CompareTo(other.CharacteristicMount.Priority);
        if (cmp != 0) return cmp;
        cmp = string.Compare(CharacteristicMount.Name, other.CharacteristicMount.Name, StringComparison.InvariantCultureIgnoreCase);
        if (cmp != 0) return cmp;
        return 0;
      }

      #endregion

      public override string ToString()
      {
        return CharacteristicMount != null ? CharacteristicMount.Name : "{NULL}";
      }

    }
  
  }
}
