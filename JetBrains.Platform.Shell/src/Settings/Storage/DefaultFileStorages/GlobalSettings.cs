/*
 * Exposes layer identities for the per-product and all-products file storages, plus a factory that
 * writes into the all-products storage even though its mount point is not writable. The factory
 * makes a writable twin of that mount point. On each call it swaps the twin in for the original
 * within the application-wide mount set and then binds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage.DefaultFileStorages {
  [ShellComponent]
  public class GlobalSettings {
    [NotNull] public readonly UserFriendlySettingsLayer.Identity AllProductsLayerId;
    [NotNull] public readonly UserFriendlySettingsLayer.Identity ProductGlobalLayerId;
    [NotNull] public readonly Func<IContextBoundSettingsStore> BindForWritingToAllProducts;

    public GlobalSettings(
      [NotNull] GlobalPerProductStorage perProductStorage,
      [NotNull] GlobalAllProductsStorage allProductsStorage,
      [NotNull] ISettingsStore store) {
      AllProductsLayerId = new UserFriendlySettingsLayer.Identity(allProductsStorage.MountPoint);
      ProductGlobalLayerId = new UserFriendlySettingsLayer.Identity(perProductStorage.MountPoint);
      // Built once here. Each call of the returned delegate rebinds, so it sees the mount points
      // involved at that moment.
      BindForWritingToAllProducts = BindForSmartWritingToReadonlyContext(store, allProductsStorage.MountPoint, ContextRange.ApplicationWide);
    }

    /// <param name="mountReadonly">SettingsStorageMountPoint.IsWritable flag is automatically overridden to "true" during bind.</param>
    [NotNull]
    public static Func<IContextBoundSettingsStore> BindForSmartWritingToReadonlyContext(
      [NotNull] ISettingsStore store,
      [NotNull] ISettingsStorageMountPoint mountReadonly,
      [NotNull] ContextRange contextrangeWithReadonlyMount) {
      if (store == null) throw new ArgumentNullException("store");
      if (mountReadonly == null) throw new ArgumentNullException("mountReadonly");
      if (contextrangeWithReadonlyMount == null) throw new ArgumentNullException("contextrangeWithReadonlyMount");
      ISettingsStorageMountPoint mountOriginal = mountReadonly;
      // The twin shares storage, path, priority, availability and name with the original; only the
      // flags differ. Metadata values are copied once, below, so later metadata changes on the
      // original are not carried over to the twin.
      ISettingsStorageMountPoint mountWritableWrapper = new SettingsStorageMountPoint(
        mountOriginal.Storage, mountOriginal.PathInStorage, MountPointFlags.IsWritable, mountOriginal.Priority, mountOriginal.IsAvailable, mountOriginal.Name);
      foreach (var property in ((IDictionary<PropertyId, IUntypedProperty>)mountOriginal.Metadata.Properties).Values)
        mountWritableWrapper.Metadata.AsUntyped.Set(property.Id, property.GetValue(null));
      return () => {
               // Example: if the range yields [A, original, C], the list becomes [A, twin, C] and
               // the twin is the write target. If the original is absent, the call throws instead
               // of writing into some other mount.
               var mounts = store.BindToContextTransient(contextrangeWithReadonlyMount).InvolvedMountPoints;
               var mountsReplacingReadonlyOneWithWritableWrapper = mounts.Select(m => m == mountOriginal ? mountWritableWrapper : m).ToList();
               if (!mountsReplacingReadonlyOneWithWritableWrapper.Contains(mountWritableWrapper)) {
                 throw new InvalidOperationException("A settings context bound to solution does not contain the solution-shared mounting point.");
               }
               return store.BindToMountPoints(mountsReplacingReadonlyOneWithWritableWrapper, mountWritableWrapper);
             };
    }
  }
}
