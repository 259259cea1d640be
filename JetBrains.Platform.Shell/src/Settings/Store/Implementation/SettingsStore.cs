using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <summary>
  /// Stores and provides settings which are actually persisted in
  /// subordinary settings <see cref="SettingsStorageMountPoints.MountPoints">storages</see>.
  /// Can <see cref="BindToContext">bind</see> to scoped envelopes of mount points for scoped access and modification
  /// of stored values.
  /// </summary>
  [ShellComponent]
  public class SettingsStore : ISettingsStoreInTransaction
  {
    private readonly Lifetime myLifetime;
    private readonly SettingsStorageMountPoints myMountPoints;

    [NotNull] private readonly ISettingsSchema mySchema;

    [CanBeNull] private readonly ISettingsStorageTransactionContext myTransactionContext;

    private readonly ISettingsChangeDispatch myChangeDispatch;
    [NotNull] private readonly DataContexts myDataContexts;

    private readonly SettingsStoreChangeSink myChangeSink;
    private readonly SettingsStoreChangeSink.ClientInfo myChangeSinkAllMountsClient;

    private readonly ILogger myLogger;

    /// <summary>
    /// Root object which stores and provides settings which are actually persisted in
    /// subordinary settings <see cref="SettingsStorageMountPoints.MountPoints">storages</see>.
    /// Can <see cref="BindToContext">bind</see> to scoped envelopes of mount points for scoped access and modification
    /// of stored values.
    /// </summary>
    /// <param name="mountpoints">Pass empty <see cref="SettingsStorageMountPoints"/> for the otherwise default configuration.</param>
    /// <param name="dataContexts">Needed like this as CreateNestedTransaction inside new a DataModel BeforeProlongation phase does not have access to anything else. Works well since everything converges down to AtDataContexts.</param>
    /// <param name="transaction">Usually you should pass <c>null</c>. If non-null the given transaction is used and the transaction can be further mounted, enabling normally only global.dll mounted stores to enter your transaction.</param>
    /// <param name="lifetime">Lifetime of the store and of its change subscriptions.</param>
    public SettingsStore([NotNull] Lifetime lifetime, [NotNull] ISettingsSchema schema, [NotNull] SettingsStorageMountPoints mountpoints,
      [NotNull] DataContexts dataContexts, [Optional, CanBeNull] ISettingsStorageTransactionContext transaction,
      [NotNull] ISettingsLogger logging, [NotNull] ISettingsChangeDispatch changedispatch)
    {
      // Every required dependency is checked up front; only the transaction may be null.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (schema == null) throw new ArgumentNullException("schema");
      if (mountpoints == null) throw new ArgumentNullException("mountpoints");
      if (dataContexts == null) throw new ArgumentNullException("dataContexts");
      if (logging == null) throw new ArgumentNullException("logging");
      if (changedispatch == null) throw new ArgumentNullException("changedispatch");

      myLifetime = lifetime;
      myMountPoints = mountpoints;
      mySchema = schema;
      myDataContexts = dataContexts;
      myTransactionContext = transaction;
      myChangeDispatch = changedispatch;
      myLogger = logging.Logger;

      // The change sink must exist before a client is registered on it, so these two lines keep
      // their order.
      myChangeSink = new SettingsStoreChangeSink(lifetime, this, transaction, myLogger, changedispatch);
      // This client follows mount points as they are added or removed for the whole lifetime, so
      // Changed covers every mount, not a snapshot taken here.
      myChangeSinkAllMountsClient = myChangeSink.RegisterClientForMountsLive(lifetime, MountPoints.MountPoints);
    }

    [NotNull]
    public ISettingsSchema Schema { get { return mySchema; }}
    [NotNull]
    public DataContexts DataContexts { get { return myDataContexts; }}

    [NotNull]
    public IContextBoundSettingsStore BindToContext([NotNull] IDataContext context)
    {
      if (context == null) throw new ArgumentNullException("context");
      // A single context serves as both the narrow and the wide end of the range, so writes go
      // only to that one context.
      return BindToContextTransient(ContextRange.ManuallyRestrictWritesToOneContext(delegate { return context; }));
    }

    public IContextBoundSettingsStore BindToContexts([NotNull] IDataContext contextNarrow, [NotNull] IDataContext contextWide)
    {
      if (contextNarrow == null) throw new ArgumentNullException("contextNarrow");
      if (contextWide == null) throw new ArgumentNullException("contextWide");

      // Both contexts are captured in delegates that are evaluated when the range is used, not at
      // the time of this call.
      return BindToContextTransient(ContextRange.Custom(delegate { return contextNarrow; }, delegate { return contextWide; }));
    }

    [NotNull]
    public SettingsStorageMountPoints MountPoints { get { return myMountPoints; } }

    /// <summary>
    /// An aggregated signal of all changes from all subordinate <see cref="SettingsStorageMountPoints.MountPoints"/>,
    /// including envelopes created by <see cref="ISettingsStore.BindToContext"/> and further extended ones created by
    /// <see cref="ISettingsStoreInTransaction.CreateNestedTransaction"/>.
    /// </summary>
    public ISignal<SettingsStoreChangeArgs> Changed { get {return myChangeSinkAllMountsClient.Changed; }}

    /// <summary>
    /// Captures state in the same way as the current instance, but a fresh new empty transaction is terminally beneath the current
    /// transaction which as well propagates down to all transactional settings storages. The new transaction also brings
    /// in additional Changed delta (changeset) capturing only the changes comitted to the transaction, which you can
    /// subscribe to from any old or further <see cref="ISettingsStoreInTransaction.CreateNestedTransaction"/>.
    /// </summary>
    public ISettingsStoreInTransaction CreateNestedTransaction([NotNull] Lifetime lifetime, [NotNull] string name)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");

      // The new context is chained under the current one; a null current context makes this the
      // outermost transaction.
      var nestedTransactionContext = new SettingsStorageTransactionContext(lifetime, name, myTransactionContext, myLogger);

      try
      {
        // Attach failures are logged rather than thrown, so a nested store is still returned even
        // when some storages could not join the transaction.
        ((ISettingsStorageTransactionContext) nestedTransactionContext).AttachStorages(myMountPoints.EnumMountPointsLiveOrdered.Select(mount => mount.Storage));
      }
      catch (Exception ex)
      {
        myLogger.LogAlgorithmError(ex);
      }

      // The nested store shares the schema, mount points, data contexts and change dispatch of
      // this store, but lives only as long as the given lifetime.
      return new SettingsStore(lifetime, mySchema, myMountPoints, myDataContexts, nestedTransactionContext, new WrapLoggerForSettings(myLogger), myChangeDispatch);
    }

    /// <summary>
    /// Filtering is done by the mount points collection; the result keeps its order.
    /// </summary>
    public IEnumerable<ISettingsStorageMountPoint> GetOrderedMountPointsInContext(IDataContext context)
    {
      return myMountPoints.FilterMountsByContext(context);
    }

    /// <summary>
    /// Binds to <paramref name="contextrange"/>, tracking also live changes of <see cref="DataContexts"/>.
    /// To bind to the DataContexts as they are at the time of the call, use <see cref="BindToContextTransient"/>.
    /// </summary>
    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange contextrange, BindToContextFlags flags = BindToContextFlags.Normal)
    {
      return new ContextBoundSettingsStoreLive(lifetime, this,
         new ContextBoundSettingsStoreLive.ContextBoundMountsInfoLiveOnContextRange(lifetime, contextrange, this, flags, myLogger, myChangeDispatch), flags, myTransactionContext, myChangeSink, myChangeDispatch, myLogger);
    }

    /// <summary>
    /// Binds to the DataContexts of <paramref name="contextrange"/> as they are at the time of the call, without tracking their live changes.
    /// To create a connection to <paramref name="contextrange"/> which tracks also live <see cref="DataContexts"/> use <see cref="BindToContextLive"/>
    /// </summary>
    public IContextBoundSettingsStore BindToContextTransient(ContextRange contextrange, BindToContextFlags flags = BindToContextFlags.Normal)
    {
      // A transient binding is tied to the lifetime of this store rather than one supplied by the
      // caller.
      return new ContextBoundSettingsStoreTransient(myLifetime, this,
         ContextBoundSettingsStoreTransient.ContextBoundMountsInfoTransient.FromContextRange(contextrange, this, flags, myLogger), flags, myTransactionContext, myChangeDispatch, myLogger);
    }

    public IContextBoundSettingsStore BindToMountPoints([NotNull] IEnumerable<ISettingsStorageMountPoint> mounts,
      ISettingsStorageMountPoint mountLastInWideContext = null, BindToContextFlags flags = BindToContextFlags.Normal)
    {
      // The mounts are copied to an array right away, so later changes to the passed sequence do
      // not affect the binding. A null sequence fails on this call, since it is not checked first.
      return new ContextBoundSettingsStoreTransient(myLifetime, this, new ContextBoundSettingsStoreTransient.ContextBoundMountsInfoTransient(mounts.ToArray(), mountLastInWideContext), flags, myTransactionContext, myChangeDispatch, myLogger);
    }

    public IContextBoundSettingsStoreLive BindToMountPoints(Lifetime lifetime, [NotNull] IListEvents<ISettingsStorageMountPoint> mounts,
                                                       [NotNull] IProperty<ISettingsStorageMountPoint> mountLastInWideContext, BindToContextFlags flags = BindToContextFlags.Normal)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mounts == null) throw new ArgumentNullException("mounts");
      if (mountLastInWideContext == null) throw new ArgumentNullException("mountLastInWideContext");

      // Unlike the transient overload, this binding follows additions and removals in the mount
      // list and changes to the last wide-context mount for as long as the given lifetime lasts.
      return new ContextBoundSettingsStoreLive(lifetime, this,
        new ContextBoundSettingsStoreLive.ContextBoundMountsInfoLive(lifetime, mounts, mountLastInWideContext), flags, myTransactionContext, myChangeSink, myChangeDispatch,
        myLogger);
    }

    /// <summary>
    /// Calling this after the store's lifetime has ended fails the assertion. Without a transaction
    /// context, nothing is committed.
    /// </summary>
    void ISettingsStoreInTransaction.CommitTransaction()
    {
      myLifetime.AssertIsAlive();
      if (myTransactionContext != null)
        myTransactionContext.CommitAllStorages();
    }

    /// <summary>
    /// Like commit, this asserts a live lifetime, and it does nothing on a store created without a
    /// transaction context.
    /// </summary>
    void ISettingsStoreInTransaction.RevertTransaction()
    {
      myLifetime.AssertIsAlive();
      if (myTransactionContext != null)
        myTransactionContext.RevertAllStorages();
    }

    /// <summary>
    /// This is null for a store constructed without a transaction; callers of the interface must
    /// allow for that.
    /// </summary>
    ISettingsStorageTransactionContext ISettingsStore.MountingPointsTransaction { get { return myTransactionContext; } }

    public override string ToString()
    {
      // When a transaction is present its name is shown, quoted if needed, so nested stores can be
      // told apart in logs and debuggers.
      if (myTransactionContext != null)
        return string.Format("{0}(@{1})", "SettingsStore", myTransactionContext.Name.QuoteIfNeeded());
      else
        return string.Format("{0}", "SettingsStore");
    }
  }
}
