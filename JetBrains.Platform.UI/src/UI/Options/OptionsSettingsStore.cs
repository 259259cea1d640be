/*
 * Implements ISettingsStore by forwarding its members to the store passed to the constructor and
 * returning the results unchanged, except for the explicit Changed and MountingPointsTransaction
 * getters, which throw NotSupportedException. Code holding this store through ISettingsStore
 * therefore cannot subscribe to changes or reach the mounting transaction. The type is marked
 * obsolete in favour of the SettingsStore property of OptionsSettingsSmartContext.
 */
using System;
using System.Linq.Expressions;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;

namespace JetBrains.UI.Options
{
#pragma warning disable 618
  [Obsolete("Import OptionsSettingsSmartContext and use its SettingsStore property.")]
#pragma warning restore 618
  public class OptionsSettingsStore : ISettingsStore
  {
    /// <summary>
    /// Receives every forwarded call; it is not null-checked, so a null store surfaces as
    /// NullReferenceException on the first forwarded member.
    /// </summary>
    private readonly ISettingsStore myUnderlying;

    public OptionsSettingsStore(ISettingsStore underlying)
    {
      myUnderlying = underlying;
    }

    #region routing-code
    public ISettingsSchema Schema
    {
      get { return myUnderlying.Schema; }
    }

    public JetBrains.Application.DataContext.DataContexts DataContexts
    {
      get { return myUnderlying.DataContexts; }
    }

    /// <summary>
    /// Binding is done by the underlying store, and the returned context store is not wrapped, so
    /// reads and writes through it bypass this class.
    /// </summary>
    public IContextBoundSettingsStore BindToContext(IDataContext context)
    {
      return myUnderlying.BindToContext(context);
    }

    public IContextBoundSettingsStore BindToContexts(IDataContext contextNarrow, IDataContext contextWide)
    {
      return myUnderlying.BindToContexts(contextNarrow, contextWide);
    }

    public IProperty<TEntryMemberType> GetValueLive<TEntryMemberType>(Lifetime lifetime, Func<Lifetime, JetBrains.Application.DataContext.DataContexts, IDataContext> FDataContext, SettingsScalarEntry entry)
    {
      return myUnderlying.GetValueLive<TEntryMemberType>(lifetime, FDataContext, entry);
    }

    /// <summary>
    /// Forwards to the underlying overload, with type arguments inferred from the expression.
    /// </summary>
    public IProperty<TEntryMemberType> GetValueLive<TKeyClass, TEntryMemberType>(Lifetime lifetime, Func<Lifetime, JetBrains.Application.DataContext.DataContexts, IDataContext> FDataContext, Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression)
    {
      return myUnderlying.GetValueLive(lifetime, FDataContext, lambdaexpression);
    }

    /// <summary>
    /// The nested transaction is the underlying store's, so its lifetime and name are handled
    /// entirely there.
    /// </summary>
    public ISettingsStoreInTransaction CreateNestedTransaction(Lifetime lifetime, string name)
    {
      return myUnderlying.CreateNestedTransaction(lifetime, name);
    }

    public System.Collections.Generic.IEnumerable<ISettingsStorageMountPoint> GetOrderedMountPointsInContext(IDataContext context)
    {
      return myUnderlying.GetOrderedMountPointsInContext(context);
    }

    /// <summary>
    /// A caller omitting flags passes the default BindToContextFlags value through unchanged.
    /// </summary>
    public IContextBoundSettingsStoreLive BindToContextLive(Lifetime lifetime, ContextRange contextrange, BindToContextFlags flags = new BindToContextFlags())
    {
      return myUnderlying.BindToContextLive(lifetime, contextrange, flags);
    }

    public IContextBoundSettingsStore BindToContextTransient(ContextRange contextrange, BindToContextFlags flags)
    {
      return myUnderlying.BindToContextTransient(contextrange, flags);
    }
    #endregion

    #region E_HASNTIMPLEMENTED

    /// <summary>
    /// Explicit members are visible only through ISettingsStore; these three forward like the
    /// public ones.
    /// </summary>
    JetBrains.Application.Settings.Store.Implementation.SettingsStorageMountPoints ISettingsStore.MountPoints
    {
      get { return myUnderlying.MountPoints; }
    }

    IContextBoundSettingsStore ISettingsStore.BindToMountPoints(System.Collections.Generic.IEnumerable<ISettingsStorageMountPoint> mounts, ISettingsStorageMountPoint mountLastInWideContext, BindToContextFlags flags)
    {
      return myUnderlying.BindToMountPoints(mounts, mountLastInWideContext, flags);
    }

    IContextBoundSettingsStoreLive ISettingsStore.BindToMountPoints(Lifetime lifetime, IListEvents<ISettingsStorageMountPoint> mounts, IProperty<ISettingsStorageMountPoint> mountLastInWideContext, BindToContextFlags flags)
    {
      return myUnderlying.BindToMountPoints(lifetime, mounts, mountLastInWideContext, flags);
    }

    /// <summary>
    /// Accessing the getter throws, so no subscriber can be attached through this interface.
    /// </summary>
    ISignal<SettingsStoreChangeArgs>
      JetBrains.Application.Settings.ISettingsChangedEventSource.Changed
    {
      get { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Also throws on access rather than forwarding.
    /// </summary>
    JetBrains.Application.Settings.Storage.ISettingsStorageTransactionContext ISettingsStore.MountingPointsTransaction
    {
      get { throw new NotSupportedException(); }
    }
    #endregion
  }
}
