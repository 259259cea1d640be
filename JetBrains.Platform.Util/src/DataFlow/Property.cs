/*
 * A thread-guarded observable value that reports changes through two lifetime-bound signals and
 * through the standard PropertyChanging and PropertyChanged events. SetValue reads the old value
 * under a spin lock and returns early on an equal value. It then lets before-change handlers veto,
 * raises PropertyChanging, stores the value under the lock, and raises Change and PropertyChanged
 * outside it. Both signals are bound to a nested lifetime defined from the caller's lifetime, and
 * each new subscriber is called at once with the current value. Disposal ends that nested lifetime
 * and then runs the Disposed handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Represents a Property.
  /// </summary>
  /// <typeparam name="TValue">Type of the value.</typeparam>
  [DebuggerStepThrough]
  [DefaultProperty("Value")]
  public sealed class Property<TValue> : IProperty<TValue>, IUntypedProperty
  {
    ///<summary>
    ///  Creates a new property.
    ///</summary>
    ///<param name="id"></param>
    [DebuggerStepThrough]
    public Property([Localizable(false), NotNull] string id)
      : this(EternalLifetime.Instance, new PropertyId<TValue>(id), default (TValue), true)
    {
    }

    ///<summary>
    ///  Creates a new property.
    ///</summary>
    ///<param name="lifetime"></param>
    ///<param name="id"></param>
    [DebuggerStepThrough]
    public Property([NotNull] Lifetime lifetime, [Localizable(false), NotNull] string id)
      : this(lifetime, new PropertyId<TValue>(id), default (TValue), true)
    {
    }

    ///<summary>
    ///  Creates a new property.
    ///</summary>
    ///<param name = "id"></param>
    ///<param name = "value"></param>
    [DebuggerStepThrough]
    public Property([Localizable(false), NotNull] PropertyId<TValue> id,
      TValue value)
      : this(EternalLifetime.Instance, id, value, null)
    {
    }


    ///<summary>
    ///  Creates a new property.
    ///</summary>
    ///<param name = "id"></param>
    ///<param name = "value"></param>
    [DebuggerStepThrough]
    public Property([NotNull, Localizable(false)] string id, TValue value)
      : this(EternalLifetime.Instance, new PropertyId<TValue>(id), value, null)
    {
    }

    ///<summary>
    ///  Creates a new property.
    ///</summary>
    ///<param name = "lifetime"></param>
    ///<param name = "id"></param>
    ///<param name = "value"></param>
    [DebuggerStepThrough]
    public Property([NotNull] Lifetime lifetime,
      [Localizable(false), NotNull] string id, TValue value)
      : this(lifetime, new PropertyId<TValue>(id), value, null)
    {
    }

    /// <summary>
    /// Creates a new property that, with <paramref name="fireWithSameValue"/>, signals a change even when set to an equal value.
    /// </summary>
    [DebuggerStepThrough]
    public Property([NotNull] Lifetime lifetime, [Localizable(false), NotNull] string id, TValue value, [CanBeNull] ILogger logger = null, bool fireWithSameValue = false)
      : this(lifetime, new PropertyId<TValue>(id), value, null, logger)
    {
      // Only this constructor sets the flag, and every other constructor leaves it false. The
      // chained constructor receives null for isNullValueAllowed, so nullability is inferred from
      // the initial value.
      myFireWithSameValue = fireWithSameValue;
    }

    /// <summary>
    /// Guarded by myLock; duplicates are refused on add, and the list is emptied when the handlers
    /// fire.
    /// </summary>
    private readonly List<EventHandler> myHandlersDisposed = new List<EventHandler>();
    /// <summary>
    /// The constructor overwrites this with the supplied logger, falling back to the same default.
    /// </summary>
    private readonly ILogger myLogger = Logger.Interface;

    /// <summary>
    /// Creates a new property.
    /// </summary>
    /// <param name="lifetime"></param>
    /// <param name="id"></param>
    /// <param name="value"></param>
    /// <param name="isNullValueAllowed"></param>
    /// <param name="logger"></param>
    [DebuggerStepThrough]
    public Property(
      [NotNull] Lifetime lifetime,
      [NotNull] PropertyId<TValue> id,
      TValue value,
      bool? isNullValueAllowed,
      ILogger logger = null)
    {
      if (id == null) throw new ArgumentNullException("id");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // Only an explicit false triggers the check, and the test compares with default(TValue), so
      // an int property with false cannot start at 0, just as a string property cannot start at
      // null.
      if (isNullValueAllowed != null && isNullValueAllowed != true)
      {
        if (Equals(value, default (TValue)))
        {
          throw new ArgumentNullException("value", string.Format("Trying to initialize a property “{0}” that does not allow Null values with a Null value.", id));
        }
      }

      myId = id;
      myValue = value;

      // When no flag is given, value types always allow the default, and reference types allow
      // null only if they start at null: a string property created with "a" later rejects null,
      // while one created with null accepts it.
      myIsNullValueAllowed =
        isNullValueAllowed ?? (typeof (TValue).IsValueType || Equals(value, default (TValue)));
      myLogger = logger ?? Logger.Interface;

      // A nested lifetime lets Dispose end the signals without ending the caller's lifetime, while
      // ending the caller's lifetime still ends these signals.
      myLifetimeDefinition = Lifetimes.Define(lifetime, "Property`1", null, myLogger);

      // The signals must be created after myId is assigned, because their base constructors read
      // owner.Id.Id to name themselves.
      mySignalChange = new PropertyChangeSignal(myLifetimeDefinition.Lifetime, this, myLogger);
      mySignalBeforeChange = new PropertyBeforeChangeSignal(myLifetimeDefinition.Lifetime, this, new ThrowWhatYouCanLogger(myLogger));
    }


    /// <summary>
    /// Reads through Value and so takes the lock; a null property reference throws
    /// NullReferenceException.
    /// </summary>
    [DebuggerStepThrough]
    public static explicit operator TValue(Property<TValue> property)
    {
      return property.Value;
    }

    /// <summary>
    /// Throws ReadOnlyException unconditionally, whatever the arguments.
    /// </summary>
    internal static void ThrowReadonlyFail(
      [NotNull] BeforePropertyChangedEventArgs<TValue> args,
      [CanBeNull] object tokenExpected)
    {
      var e = new ReadOnlyException("This property is locked. It can only be changed by the owner of the token.");
      throw e;
    }

    /// <summary>
    /// Throws unconditionally, and the exception carries the thread the caller was expected to be
    /// on.
    /// </summary>
    internal static void ThrowThreadAffinityFail(
      [NotNull] BeforePropertyChangedEventArgs<TValue> args,
      [NotNull] Thread threadExpected)
    {
      var e = new ThreadAccessException(threadExpected);
      throw e;
    }

    /// <summary>
    /// Returns false when a before-change handler set Cancel. This method catches nothing, so
    /// anything thrown out of Fire leaves SetValue before the value is stored.
    /// </summary>
    [DebuggerStepThrough]
    private bool FireBeforeChange(TValue old, TValue @new, object cookie)
    {
      var args = BeforePropertyChangedEventArgs<TValue>.CreateBoth(this, old, @new, cookie);
      mySignalBeforeChange.Fire(args);
      return !args.Cancel;
    }

    /// <summary>
    /// Exceptions are logged rather than rethrown, because the new value is already stored by now
    /// and PropertyChanged must still be raised afterwards.
    /// </summary>
    [DebuggerStepThrough]
    private void FireChange(TValue old, TValue @new, object cookie)
    {
      try
      {
        mySignalChange.Fire(PropertyChangedEventArgs<TValue>.CreateBoth(this, old, @new, cookie));
      }
      catch (Exception e)
      {
        myLogger.LogException(e, new ForeignCodeExorigin());
      }
    }

    /// <summary>
    /// The handlers are copied and cleared under the lock and then run outside it, so a second
    /// dispose does not run them again. Each handler's failure is logged on its own so the rest
    /// still run, and the outer catch logs failures of the copy itself.
    /// </summary>
    [DebuggerStepThrough]
    private void FireDisposed()
    {
      try
      {
        myLock.Enter();
        EventHandler[] handlers;
        try
        {
          handlers = myHandlersDisposed.ToArray();
          myHandlersDisposed.Clear();
        }
        finally
        {
          myLock.Exit();
        }

        foreach (var handler in handlers.ToArray())
        {
          try
          {
            handler(this, EventArgs.Empty);
          }
          catch (Exception ex)
          {
            myLogger.LogException(ex, new ForeignCodeExorigin());
          }
        }
      }
      catch (Exception e)
      {
        myLogger.LogException(e, new InCodeExorigin());
      }
    }

    /// <summary>
    /// Raises with the name "Value", which matches the DefaultProperty attribute; listener
    /// exceptions are logged.
    /// </summary>
    [DebuggerStepThrough]
    private void FirePropertyChanged()
    {
      try
      {
        if (myPropertyChangedHandlers != null)
          myPropertyChangedHandlers(this, new PropertyChangedEventArgs("Value"));
      }
      catch (Exception e)
      {
        myLogger.LogException(e, new ForeignCodeExorigin());
      }
    }

    /// <summary>
    /// Same as FirePropertyChanged but for PropertyChanging, which SetValue raises before the
    /// store.
    /// </summary>
    [DebuggerStepThrough]
    private void FirePropertyChanging()
    {
      try
      {
        if (myPropertyChangingHandlers != null)
          myPropertyChangingHandlers(this, new PropertyChangingEventArgs("Value"));
      }
      catch (Exception e)
      {
        myLogger.LogException(e, new ForeignCodeExorigin());
      }
    }

    [DebuggerStepThrough]
    public override string ToString()
    {
      // Produces "id=value" by converting Id explicitly to string; a null value gives "id=".
      return (string) Id + "=" + Value;
    }

    [DebuggerStepThrough]
    public object Clone()
    {
      // The copy gets the current id, value and nullability but the eternal lifetime, no
      // subscribers, the default logger and no same-value firing.
      return new Property<TValue>(EternalLifetime.Instance, Id, Value, IsNullValueAllowed);
    }


    #region Accessors

    public ISignal<BeforePropertyChangedEventArgs<TValue>> BeforeChange
    {
      [DebuggerStepThrough]
      get { return mySignalBeforeChange; }
    }

    public ISignal<PropertyChangedEventArgs<TValue>> Change
    {
      [DebuggerStepThrough]
      get { return mySignalChange; }
    }

    /// <summary>
    /// Adding the same delegate twice registers it once, and a null handler throws in both
    /// accessors.
    /// </summary>
    public event EventHandler Disposed
    {
      [DebuggerStepThrough]
      add
      {
        if (value == null) throw new ArgumentNullException("value");

        myLock.Enter();
        try
        {
          if (myHandlersDisposed.Contains(value)) return;
          myHandlersDisposed.Add(value);
        }
        finally
        {
          myLock.Exit();
        }
      }
      [DebuggerStepThrough]
      remove
      {
        if (value == null) throw new ArgumentNullException("value");

        myLock.Enter();
        try
        {
          myHandlersDisposed.Remove(value);
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    /// <summary>
    /// Lock-free update: the loop retries whenever another thread replaced the delegate between the
    /// read and the compare-exchange, so concurrent adds and removes never drop a handler.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        PropertyChangedEventHandler expected;
        var current = myPropertyChangedHandlers;
        do
        {
          expected = current;
          var combined = (PropertyChangedEventHandler) Delegate.Combine(expected, value);
          current = Interlocked.CompareExchange(ref myPropertyChangedHandlers, combined, expected);
        } while (current != expected);
      }
      remove
      {
        PropertyChangedEventHandler expected;
        var current = myPropertyChangedHandlers;
        do
        {
          expected = current;
          var reduced = (PropertyChangedEventHandler) Delegate.Remove(expected, value);
          current = Interlocked.CompareExchange(ref myPropertyChangedHandlers, reduced, expected);
        } while (current != expected);
      }
    }

    /// <summary>
    /// Uses the same compare-exchange retry loop as PropertyChanged.
    /// </summary>
    public event PropertyChangingEventHandler PropertyChanging
    {
      add
      {
        PropertyChangingEventHandler expected;
        var current = myPropertyChangingHandlers;
        do
        {
          expected = current;
          var combined = (PropertyChangingEventHandler) Delegate.Combine(expected, value);
          current = Interlocked.CompareExchange(ref myPropertyChangingHandlers, combined, expected);
        } while (current != expected);
      }
      remove
      {
        PropertyChangingEventHandler expected;
        var current = myPropertyChangingHandlers;
        do
        {
          expected = current;
          var reduced = (PropertyChangingEventHandler) Delegate.Remove(expected, value);
          current = Interlocked.CompareExchange(ref myPropertyChangingHandlers, reduced, expected);
        } while (current != expected);
      }
    }


    /// <summary>
    /// The lifetime is terminated before the Disposed handlers run, so those handlers already see
    /// the signals ended.
    /// </summary>
    [DebuggerStepThrough]
    [Obsolete("Pass in a lifetime; will be made non-idisposable.")]
    void IDisposable.Dispose()
    {
      myLifetimeDefinition.Terminate();
      FireDisposed();
    }


    [DebuggerStepThrough]
    public TValue GetValue()
    {
      return GetValue(null);
    }

    /// <summary>
    /// The cookie plays no part in reading, and the lock makes reads of values larger than a
    /// machine word consistent with writes.
    /// </summary>
    [DebuggerStepThrough]
    public TValue GetValue(object cookie)
    {
      myLock.Enter();
      try
      {
        return myValue;
      }
      finally
      {
        myLock.Exit();
      }
    }

    // ReSharper disable SuggestBaseTypeForParameter

    [DebuggerStepThrough]
    public bool SetValue(TValue value)
    {
      return SetValue(value, null);
    }

    /// <summary>
    /// Returns false only when a before-change handler vetoes. It returns true for an equal value
    /// and for a completed change, and it throws when a default value is given to a property that
    /// disallows it.
    /// </summary>
    [DebuggerStepThrough]
    public bool SetValue(TValue value, object cookie)
    {
      var property = this;

      if (!property.IsNullValueAllowed)
      {
        if (Equals(value, default (TValue)))
          throw new ArgumentNullException("value", string.Format("The property “{0}” is not allowed to be Null.", property));
      }

      TValue oldValue;

      // The old value is read in its own short lock section, and no events fire while the lock is
      // held.
      property.myLock.Enter();
      try
      {
        oldValue = property.myValue;
      }
      finally
      {
        property.myLock.Exit();
      }

      // Setting an equal value is reported as success and fires no events, unless the property fires with the same value.
      if (Equals(value, oldValue) && !myFireWithSameValue)
        return true;

      // The veto comes before any other event and before the store, so a cancelled change leaves
      // the value and all listeners untouched.
      if (!property.FireBeforeChange(oldValue, value, cookie))
        return false;

      property.FirePropertyChanging();

      // Only the assignment happens under the lock, so handlers can read Value without spinning on
      // a lock held by the same call.
      property.myLock.Enter();
      try
      {
        property.myValue = value;
      }
      finally
      {
        property.myLock.Exit();
      }

      // Both the old and new values are passed, taken from this call rather than re-read from the
      // field.
      property.FireChange(oldValue, value, cookie);
      property.FirePropertyChanged();
      return true;
    }

    // ReSharper restore SuggestBaseTypeForParameter

    [DebuggerStepThrough]
    object IUntypedProperty.GetValue(object cookie)
    {
      return GetValue(cookie);
    }

    /// <summary>
    /// A null argument becomes default(TValue), so null on an int property sets 0. A boxed value of
    /// another type throws InvalidCastException.
    /// </summary>
    [DebuggerStepThrough]
    bool IUntypedProperty.SetValue(object value, object cookie)
    {
      var t = (TValue) (value ?? default (TValue));
      return SetValue(t, cookie);
    }


    public PropertyId<TValue> Id
    {
      [DebuggerStepThrough]
      get { return myId; }
    }

    public bool IsNullValueAllowed
    {
      [DebuggerStepThrough]
      get { return myIsNullValueAllowed; }
    }

    /// <summary>
    /// The setter discards SetValue's result, so a vetoed assignment is silent.
    /// </summary>
    public TValue Value
    {
      [DebuggerStepThrough]
      get { return GetValue(); }
      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
      [DebuggerStepThrough]
      set { SetValue(value); }
    }

    IUntypedSignal IUntypedProperty.BeforeChange
    {
      [DebuggerStepThrough]
      get { return mySignalBeforeChange; }
    }

    IUntypedSignal IUntypedProperty.Change
    {
      [DebuggerStepThrough]
      get { return mySignalChange; }
    }

    PropertyId IUntypedProperty.Id
    {
      [DebuggerStepThrough]
      get { return myId; }
    }

    Type IUntypedProperty.PropertyType
    {
      [DebuggerStepThrough]
      get { return typeof (TValue); }
    }

    /// <summary>
    /// Both untyped views return this same instance.
    /// </summary>
    IUntypedProperty IHaveUntypedProperty.AsUntyped
    {
      get { return this; }
    }

    object IUntypedProperty.AsTyped
    {
      get { return this; }
    }

    #endregion

    #region Infrastructure

    [NotNull]
    private readonly PropertyId<TValue> myId;
    private readonly bool myIsNullValueAllowed;
    private readonly bool myFireWithSameValue;
    /// <summary>
    /// Guards myValue and myHandlersDisposed.
    /// </summary>
    private SpinWaitLock myLock;
    [NotNull]
    private readonly PropertyBeforeChangeSignal mySignalBeforeChange;
    [NotNull]
    private readonly PropertyChangeSignal mySignalChange;
    /// <summary>
    /// Read and written only inside myLock sections.
    /// </summary>
    private TValue myValue;
    private readonly LifetimeDefinition myLifetimeDefinition;
    /// <summary>
    /// Changed only through the compare-exchange loops in the event accessors.
    /// </summary>
    private PropertyChangedEventHandler myPropertyChangedHandlers;
    private PropertyChangingEventHandler myPropertyChangingHandlers;

    #endregion

    #region Nested Types

    /// <summary>
    /// Before-change signal that is named after its owner's id and that lets each new subscriber
    /// veto its own subscription.
    /// </summary>
    [DebuggerStepThrough]
    internal sealed class PropertyBeforeChangeSignal : Signal<BeforePropertyChangedEventArgs<TValue>>
    {
      public PropertyBeforeChangeSignal(
        [NotNull] Lifetime lifetime,
        [NotNull] Property<TValue> owner,
        [NotNull] ILogger logger)
        : base(lifetime, new PropertyId<BeforePropertyChangedEventArgs<TValue>>(owner.Id.Id), logger)
      {
        if (owner == null) throw new ArgumentNullException("owner");
        if (logger == null) throw new ArgumentNullException("logger");

        myOwner = owner;
      }

      /// <summary>
      /// On Add the handler is called with the current value as the new value, and a Cancel from it
      /// rejects the subscription. On Remove the handler is not called.
      /// </summary>
      private bool Acknowledge(Action<BeforePropertyChangedEventArgs<TValue>> handler, AddRemove addremove)
      {
        BeforePropertyChangedEventArgs<TValue> args;
        switch (addremove)
        {
          case AddRemove.Add:
            args = BeforePropertyChangedEventArgs<TValue>.CreateNew(myOwner, myOwner.Value, null);
            break;
          case AddRemove.Remove:
            return true;
          default:
            throw new ArgumentOutOfRangeException("addremove");
        }
        handler(args);
        return !args.Cancel;
      }

      /// <summary>
      /// The base check runs first, so the handler is probed only if the base accepts it.
      /// </summary>
      protected override bool OnBeforeAdvise(Action<BeforePropertyChangedEventArgs<TValue>> handler)
      {
        if (!base.OnBeforeAdvise(handler)) return false;
        if (!Acknowledge(handler, AddRemove.Add)) return false;
        return true;
      }

      [NotNull]
      private readonly Property<TValue> myOwner;
    }

    /// <summary>
    /// Change signal that calls each subscriber with the current value as the new value once
    /// subscribed and as the old value on unsubscribe, so a subscriber can set up and tear down
    /// state; exceptions from these calls are logged.
    /// </summary>
    [DebuggerStepThrough]
    internal sealed class PropertyChangeSignal : Signal<PropertyChangedEventArgs<TValue>>
    {
      public PropertyChangeSignal(
        [NotNull] Lifetime lifetime,
        [NotNull] Property<TValue> owner,
        [NotNull] ILogger logger)
        : base(lifetime, new PropertyId<PropertyChangedEventArgs<TValue>>(owner.Id.Id), logger)
      {
        if (owner == null) throw new ArgumentNullException("owner");
        if (logger == null) throw new ArgumentNullException("logger");

        myOwner = owner;
        myLogger = logger;
      }

      private void Acknowledge(Action<PropertyChangedEventArgs<TValue>> handler, AddRemove addremove)
      {
        try
        {
          PropertyChangedEventArgs<TValue> args;
          switch (addremove)
          {
            case AddRemove.Add:
              args = PropertyChangedEventArgs<TValue>.CreateNew(myOwner, myOwner.Value, null);
              break;
            case AddRemove.Remove:
              args = PropertyChangedEventArgs<TValue>.CreateOld(myOwner, myOwner.Value, null);
              break;
            default:
              throw new ArgumentOutOfRangeException("addremove");
          }
          handler(args);
        }
        catch (Exception e)
        {
          myLogger.LogException(e, new ForeignCodeExorigin());
        }
      }

      protected override void OnAfterAdvise(Action<PropertyChangedEventArgs<TValue>> handler)
      {
        base.OnAfterAdvise(handler);
        Acknowledge(handler, AddRemove.Add);
      }

      /// <summary>
      /// The acknowledgement runs before the base removal.
      /// </summary>
      protected override void OnAfterUnadvise(Action<PropertyChangedEventArgs<TValue>> handler)
      {
        Acknowledge(handler, AddRemove.Remove);
        base.OnAfterUnadvise(handler);
      }

      private readonly Property<TValue> myOwner;
      private readonly ILogger myLogger;
    }

    #endregion
  }
}
