/*
 * Describes one settings storage mounted at a given path: a mount point bundles the storage, the
 * path inside it, flags, a priority, an availability check and a display name, all fixed at
 * construction and exposed through explicit interface properties. Only the metadata bag can change
 * after construction. The nested MountPath wraps a validated KeyPathComponent and compares equal
 * to another MountPath exactly when their components are equal, so it can serve as a dictionary
 * key or be compared with ==.
 */
namespace JetBrains.Application.Settings.Store.Implementation {
  using System;
  using System.Diagnostics;
  using JetBrains.Annotations;
  using JetBrains.Application.DataContext;
  using JetBrains.Application.Settings.Logging;
  using JetBrains.Application.Settings.Storage;
  using JetBrains.DataFlow;
  using JetBrains.Threading;
  using JetBrains.Util;
  using JetBrains.Util.Concurrency;
  using JetBrains.Util.dataStructures;

  public class SettingsStorageMountPoint : ISettingsStorageMountPoint {
    private readonly ISettingsStorage myStorage;
    private readonly MountPath myPathInStorage;
    private readonly double myPriority;
    private readonly IIsAvailable myIsAvailable;
    private readonly string myName;
    private readonly MountPointFlags myFlags;
    /// <summary>
    /// Created with the eternal lifetime, so the bag is not bound to any shorter lifetime of the
    /// mount point that owns it.
    /// </summary>
    private readonly IPropertyBag myMetadata = new PropertyBag(lifetime: EternalLifetime.Instance);

    public SettingsStorageMountPoint([NotNull] ISettingsStorage storage,
      [NotNull] MountPath pathInStorage,
      MountPointFlags flags,
      double priority,
      [NotNull] IIsAvailable isAvailable,
      string name = null) {
      if (storage == null) throw new ArgumentNullException("storage");
      if (pathInStorage == null) throw new ArgumentNullException("pathInStorage");
      if (isAvailable == null) throw new ArgumentNullException("isAvailable");

      myStorage = storage;
      myPathInStorage = pathInStorage;
      myFlags = flags;
      myPriority = priority;
      myIsAvailable = isAvailable;
      // A null or empty name (null is the default) falls back to the storage's own name; for
      // example, passing "" yields storage.Name.
      myName = name.IsEmpty()
        ? storage.Name
        : name;
    }

    IIsAvailable ISettingsStorageMountPoint.IsAvailable {
      get {return myIsAvailable;}
    }

    string ISettingsStorageMountPoint.Name {
      get {return myName;}
    }

    double ISettingsStorageMountPoint.Priority {
      get {return myPriority;}
    }

    ISettingsStorage ISettingsStorageMountPoint.Storage {
      get {return myStorage;}
    }

    MountPath ISettingsStorageMountPoint.PathInStorage {
      get {return myPathInStorage;}
    }

    public override string ToString() {
      // The name goes through QuoteIfNeeded before it is placed inside "MountPoint(...)".
      return "MountPoint({0})".FormatEx(myName.QuoteIfNeeded());
    }

    MountPointFlags ISettingsStorageMountPoint.Flags {
      get {return myFlags;}
    }

    public IPropertyBag Metadata {
      get {return myMetadata;}
    }

    public class MountPath : IEquatable<MountPath> {
      private KeyPathComponent myKeyPathComponent;

      public MountPath([NotNull] string value) : this(KeyPathComponent.FromString(value)) {
        // nop
      }

      public MountPath(KeyPathComponent pathcomponent) {
        // The component is validated before it is stored, so an invalid component is never kept.
        pathcomponent.AssertValid();
        myKeyPathComponent = pathcomponent;
      }

      [Obsolete("Prefer using KeyPathComponent, this property is not consistent over leading/trailing slashes.")]
      [NotNull]
      public string Value {
        [DebuggerStepThrough]
        get {return StoreToStorageTranslation.PathComposition.KeyPathSeparator + myKeyPathComponent.GetPathComponentSlow();}
      }

      public KeyPathComponent KeyPathComponent {
        [DebuggerStepThrough]
        get {return myKeyPathComponent;}
      }

      public override string ToString() {
        return myKeyPathComponent.ToString();
      }

      public bool Equals(MountPath other) {
        if (ReferenceEquals(null, other)) {
          return false;
        }
        if (ReferenceEquals(this, other)) {
          return true;
        }
        return other.myKeyPathComponent.Equals(myKeyPathComponent);
      }

      public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) {
          return false;
        }
        if (ReferenceEquals(this, obj)) {
          return true;
        }
        // The exact type check means an instance of a subclass never equals a MountPath, which
        // keeps Equals symmetric.
        if (obj.GetType() != typeof(MountPath)) {
          return false;
        }
        return Equals((MountPath) obj);
      }

      public override int GetHashCode() {
        // The hash comes from the same component that Equals compares, so equal paths always hash
        // alike.
        return myKeyPathComponent.GetHashCode();
      }

      public static bool operator ==(MountPath left, MountPath right) {
        // The static object.Equals handles nulls first, so two null paths compare equal and a
        // single null is unequal; otherwise it calls the virtual Equals.
        return Equals(left, right);
      }

      public static bool operator !=(MountPath left, MountPath right) {
        return !Equals(left, right);
      }

      [NotNull]
      public static readonly MountPath Default = new MountPath(KeyPathComponent.FromString("Default"));
    }
  }
}
