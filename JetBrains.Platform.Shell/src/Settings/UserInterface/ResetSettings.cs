/*
 * Resets user settings by erasing stored values from settings mount points inside a nested store
 * transaction. The work is bracketed by the BeforeResetSettings and AfterResetSettings signals.
 * Reset works through user-friendly layers, acting on one layer or all of them, and erases either
 * a whole layer or only the subtrees of given keys. ResetAllSettings instead walks the raw mount
 * list and wipes each mount that holds neither default values nor a user-injected layer. In both
 * methods the transaction is committed once, after all erases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Settings.UserInterface
{
  [ShellComponent]
  public class ResetSettings
  {
    /// <exclude/>
    [NotNull]
    private readonly ISettingsStore myStore;

    /// <exclude/>
    [NotNull]
    private readonly SettingsStorageMountPoints myMounts;

    /// <exclude/>
    [NotNull]
    private readonly UserInjectedSettingsLayers myInjector;

    /// <exclude/>
    public readonly ISignal<EventArgs<UserFriendlySettingsLayer.Identity>> BeforeResetSettings;

    /// <exclude/>
    public readonly ISignal<EventArgs<UserFriendlySettingsLayer.Identity>> AfterResetSettings;

    /// <exclude/>
    private readonly ILogger myLogger;

    /// <exclude/>
    public ResetSettings([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, [NotNull] ISettingsLogger settingslogging, [NotNull] SettingsStorageMountPoints mounts, [NotNull] UserInjectedSettingsLayers injector)
    {
      // All five dependencies are required, and a null argument fails construction before any
      // field is set.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (store == null) throw new ArgumentNullException("store");
      if (settingslogging == null) throw new ArgumentNullException("settingslogging");
      if (mounts == null) throw new ArgumentNullException("mounts");
      if (injector == null) throw new ArgumentNullException("injector");

      BeforeResetSettings = new Signal<EventArgs<UserFriendlySettingsLayer.Identity>>(lifetime, "BeforeResetSettings");
      AfterResetSettings = new Signal<EventArgs<UserFriendlySettingsLayer.Identity>>(lifetime, "AfterResetSettings");

      myStore = store;
      myMounts = mounts;
      myInjector = injector;

      myLogger = settingslogging.Logger;
    }



    /// <remarks>
    /// May fire <see cref="BeforeResetSettings"/> and <see cref="AfterResetSettings"/>.
    /// May take a very long time.
    /// <para>
    /// <b>NB: </b> <see cref="UserFriendlySettingsLayers.SettingsLayersProductOptOut"/> of the corresponding settings layers are ignored!
    /// </para>
    /// </remarks>
    public void Reset([CanBeNull] UserFriendlySettingsLayer.Identity layerid = null, [CanBeNull] IEnumerable<JetTuple<SettingsKey, IDictionary<SettingsKey, object>>> keys = null)
    {
      // The same event arguments go to both signals, and a null layer id means every layer is
      // being reset.
      var changes = new EventArgs<UserFriendlySettingsLayer.Identity>(layerid);
      BeforeResetSettings.Fire(changes);

      Lifetimes.Using(lifetime =>
      {
        // Erases are staged in this nested transaction and reach the store only through the single
        // commit after the layer loop.
        var transaction = myStore.CreateNestedTransaction(lifetime, "ResetSettings");

        // Layers are built over the transaction rather than the store, with no flags, so layers
        // hidden from user-friendly lists are never reset here. The Smart default layer is
        // filtered out because it has no mount of its own.
        var layers = new UserFriendlySettingsLayers(lifetime, transaction, 0);
        layers.AvailableLayers
          .Where(layer => !layer.IsDefault && (layerid == null || layer.Id == layerid))
          .ForEach(layer => Logger.Catch(() =>
          {
            // Single throws unless exactly one non-default-values mount is involved. That
            // exception lands in the per-layer Logger.Catch, so this layer is left untouched and
            // the next layer is still processed.
            var layermount = layer.SettingsStoreContext.InvolvedMountPoints.Single(m => (m.Flags & MountPointFlags.IsDefaultValues) == 0);

            if (keys == null)
            {
              // An empty path erases the layer's whole subtree.
              layermount.MountEraseSubtreeSlow(new KeyPathComponents(), transaction.MountingPointsTransaction, myLogger);
            }
            else
            {
              // One path object is reused for every key and cleared at the start of each
              // iteration.
              var path = new KeyPathComponents(new List<KeyPathComponent>());
              foreach (var mkey in keys)
              {
                try
                {
                  path.Components.Clear();
                  // If filling fails, the error is logged and this key is skipped, so a partial or
                  // empty path is never erased.
                  try { StoreToStorageTranslation.FillKeyPathComponents(path, mkey.A, mkey.B, myLogger); }
                  catch (Exception ex) { myLogger.LogAssertion(ex); continue; }
                  // Only the subtree addressed by this key's path is erased. A throw here is
                  // logged by the outer catch, and the loop continues with the next key.
                  layermount.MountEraseSubtreeRaw(path, transaction.MountingPointsTransaction, myLogger);
                }
                catch (Exception ex) { myLogger.LogAlgorithmError(ex); }
              }
            }
          }));
        
        transaction.CommitTransaction();
      });

      AfterResetSettings.Fire(changes);
    }

    public void ResetAllSettings()
    {
      BeforeResetSettings.Fire(new EventArgs<UserFriendlySettingsLayer.Identity>(null));

      // ToList evaluates the filter once, before the transaction exists. A mount is kept unless it
      // holds default values or is a user-injected layer. If either check throws, the error is
      // logged and the mount is still wiped.
      var mountsToWipe = myMounts.MountPoints.Where((mount) =>
                                                      {
                                                        try
                                                        {
                                                          if ((mount.Flags & MountPointFlags.IsDefaultValues) != 0)
                                                            return false;
                                                          if (myInjector.IsUserInjectedLayer(new UserFriendlySettingsLayer.Identity(mount)))
                                                            return false;
                                                        }
                                                        catch(Exception ex) { myLogger.LogAlgorithmError(ex); }
                                                        return true;
                                                      }).ToList();

      Lifetimes.Using(lifetime =>
                        {
                          var transaction = myStore.CreateNestedTransaction(lifetime, "ResetSettings");
                          // Each mount is erased from its root independently, so a failing erase
                          // is logged and the remaining mounts are still erased before the commit.
                          mountsToWipe.ForEach(mount => myLogger.CatchAsAlgorithmError(() => mount.MountEraseSubtreeSlow(new KeyPathComponents(), transaction.MountingPointsTransaction, myLogger)));
                          transaction.CommitTransaction();
                        });

      AfterResetSettings.Fire(new EventArgs<UserFriendlySettingsLayer.Identity>(null));
    }
  }
}
