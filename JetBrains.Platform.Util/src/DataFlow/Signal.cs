using System;
using System.Diagnostics;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;

namespace JetBrains.DataFlow
{
  /// <SUMMARY>
  /// Provides the default implementation of <see cref="ISignal{TValue}"/>.
  /// </SUMMARY>

  [DebuggerStepThrough]
  public class Signal<[PublicAPI]TValue> : ISignal<TValue>, IUntypedSignal, IDisposable, IThreadAffinityPrecondition, IReadOnlyPrecondition
  {
    // Guards the list of event handlers and the underlying property creation.
    protected SpinWaitLock myLock;

    /// <summary>
    /// The id is assigned in Init, which every constructor calls.
    /// </summary>
    [NotNull] private PropertyId<TValue> myId;

    [CanBeNull] private IProperty<TValue> myProperty;

    [CanBeNull] private ReadonlyToken myReadOnlyLock;

    [CanBeNull] private Thread myThreadAffinedTo;

    /// <summary>
    /// These lazies hold the sequential lifetimes for the validators on the underlying property.
    /// Each Next ends the previous validator before it starts a new one.
    /// </summary>
    private LocalLazy<SequentialLifetimes, Lifetime> myUnderlyingPropertyAffineToThread;

    private LocalLazy<SequentialLifetimes, Lifetime> myUnderlyingPropertyReadOnlyLock;

    private readonly Lifetime myLifetime;

    private readonly LifetimeDefinition myLifetimeDefinition;

    // Constructs a new ‘signal’, a thin wrapper around an event.

    public Signal([NotNull] string id) : this(EternalLifetime.Instance, new PropertyId<TValue>(id)) {}

    public Signal([NotNull] Lifetime lifetime, [NotNull] string id) : this(lifetime, new PropertyId<TValue>(id)) {}

    // The current list of event handlers. We don't allow direct access to it; it is always manipulated
    // with access to the lock.

    [NotNull] private Action<TValue>[] mySinks = EmptyArray<Action<TValue>>.Instance;

    // Used to log excpetions encountered while notifying event handlers.
    private readonly ILogger myLogger = Logger.Interface;

    /// <SUMMARY>
    /// Constructs a new signal of the default implementation associated with the specified identifier and owner.
    /// </SUMMARY>
    /// <PARAM NAME="lifetime">The lifetime the new signal is tied to.</PARAM>
    /// <PARAM NAME="id">A unique identifier within the scope of the owner (if specified).</PARAM>
    /// <PARAM NAME="logger">A logger instance or <c>null</c> on the default logger. The specified logger receives anything thrown by event sinks.</PARAM>

    public Signal([NotNull] Lifetime lifetime, [NotNull] PropertyId<TValue> id, ILogger logger = null)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (id == null)
        throw new ArgumentNullException("id");

      // A null logger falls back to the shared default, so myLogger is never null after
      // construction.
      myLogger = logger ?? Logger.Interface;

      // A nested lifetime is created so that Dispose can end this signal without ending the
      // caller's lifetime.
      myLifetimeDefinition = Lifetimes.Define(lifetime, "Signal`1", null, myLogger);
      myLifetime = myLifetimeDefinition.Lifetime;

      Init(myLifetime, id);
    }

    /// <summary>
    /// Constructs a new signal of the default implementation over the specified passive property.
    /// </summary>
    /// <param name="lifetime">The lifetime the signal</param>
    /// <param name="property">The property to flatten.</param>
    /// <exception cref="ArgumentNullException">The underlying property is set; the underlying property is <c>null</c>.</exception>
    [Obsolete("Support for signals-over-properties will be dropped.")]
    public Signal([NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> property)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (property == null)
        throw new ArgumentNullException("property");

      myLifetimeDefinition = Lifetimes.Define(lifetime, "Signal`1");
      myLifetime = myLifetimeDefinition.Lifetime;

      // This passes the outer lifetime, unlike the other constructor, so the sink cleanup in Init
      // runs only when the caller's lifetime ends.
      Init(lifetime, property.Id);
      AttachToProperty(property);
    }

    private static void AssertValid()
    {
    }

    /// <SUMMARY>
    /// Called after an event sink was successfully attached.
    /// </SUMMARY>
    /// <REMARKS>May call back into the implementation, for this method is not used by this class.</REMARKS>
    /// <PARAM NAME="handler">The event sink added.</PARAM>
    protected virtual void OnAfterAdvise([NotNull] Action<TValue> handler) {}
    /// <summary>
    /// Called after an event sink was successfully detached.
    /// </summary>
    /// <param name="handler">The event sink removed.</param>
    protected virtual void OnAfterUnadvise([NotNull] Action<TValue> handler) {}

    /// <SUMMARY>
    /// Called before an event sink is attached to the event.
    /// </SUMMARY>
    /// <REMARKS>
    /// <para>
    /// May call back into the implementation.
    /// Thrown exceptions are propagated to the caller unless preconditions are violated.
    /// Unlike <see cref="BeforePropertyChangedEventArgs{TPropertyType}.Cancel"/>, return <c>false</c> to block attaching the
    /// new handler.
    /// </para>
    /// </REMARKS>
    /// <PARAM NAME="handler">The event sink to add.</PARAM>
    /// <RETURNS><c>true</c> to allow attaching the handler; <c>false</c> to block it.</RETURNS>
    protected virtual bool OnBeforeAdvise([NotNull] Action<TValue> handler)
    {
      return true;
    }

    private void AdviseCore([NotNull] Action<TValue> handler, [NotNull] Lifetime lifetime)
    {
      if (handler == null)
        throw new ArgumentNullException("handler");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      
      AssertValid();

      // A false return skips the handler without any error.
      if (!OnBeforeAdvise(handler))
        return;

      // Create a sink for the signal and attach it to the specified lifetime.
      Action attach = delegate
        {
          // Attach the event sink. We manipulate the underlying immutable array and write it back; it will
          // only be noticed at the next notification.
          myLock.Enter();
          try
          {
            var sinks = mySinks;
            // The same delegate instance cannot be added twice; a duplicate throws inside the
            // bracket's attach action.
            for (int i = sinks.Length - 1; i >= 0; --i)
              if (ReferenceEquals(sinks[i], handler))
                throw new InvalidOperationException(string.Format("The handler “{0}” is already sinking the signal.", handler));

            var newsinks = new Action<TValue>[sinks.Length + 1];
            sinks.CopyTo(newsinks, 0);
            newsinks[newsinks.Length - 1] = handler;
            // The barrier makes sure the new array is fully filled before it is published to
            // readers that take no lock in NotifySinks.
            Thread.MemoryBarrier();

            mySinks = newsinks;
          }
          finally
          {
            myLock.Exit();
          }
          
          // Raise the event that we've attached the handler.
          OnAfterAdvise(handler);
        };

      Action detach = delegate
        {
          // Remove the sink from the array. As with the attach, we manipulate the underlying immutable array and write
          // it back; it will only be noticed at the next notification.
          myLock.Enter();
          try
          {
            var sinks = mySinks;

            int index = -1;
            for (int i = sinks.Length - 1; i >= 0; --i)
              if (ReferenceEquals(sinks[i], handler))
              {
                index = i;
                break;
              }
            // The handler may already be gone because Init's termination action cleared every
            // sink; in that case nothing is removed and OnAfterUnadvise is not raised.
            if (index < 0)
              return;
            
            var newsinks = ArrayUtil.RemoveAt(sinks, index);
            Thread.MemoryBarrier();

            mySinks = newsinks;
          }
          finally
          {
            myLock.Exit();
          }

          // Raise the event that we've removed the handler.
          OnAfterUnadvise(handler);
        };

      // Attach and forget.
      lifetime.AddBracket(attach, detach);
    }

    private void AttachToProperty([NotNull] IProperty<TValue> property)
    {
      if (property == null)
        throw new ArgumentNullException("property");
      AssertValid();

      // Only one property is permissible.
      if (myProperty != null)
        throw new InvalidOperationException("There is already an underlying property.");

      // Create a sink for the underlying property and attach it to the lifetime of this signal.
      Action<PropertyChangedEventArgs<TValue>> sink = OnUnderlyingPropertyChanged;
      property.Change.Advise(myLifetime, sink);

      // Since the property's lifetime isn't pegged to the duration of this signal, remove it when it's disposed.
      myLifetime.AddAction(() => myProperty = null);

      // Move around checks; we cannot initialize property validators in the ctor since we are unable to access members
      // of this class from getter delegates.
      var ta = myThreadAffinedTo;
      // Validators already set on the signal are copied onto a property that is attached later.
      if (ta != null)
        myUnderlyingPropertyAffineToThread.GetValue().Next(lifeTA => PropertyValidator.CreateThreadAffinityValidator(property, lifeTA, ta));

      var rol = myReadOnlyLock;
      if (rol != null)
        myUnderlyingPropertyReadOnlyLock.GetValue().Next(lifeRO => PropertyValidator.CreateReadonlyValidator(property, lifeRO, rol));

      // Remember the underlying property we're using so it can be replaced when needed. Do this last since sinks may
      // fire synchronously and encounter sideffects otherwise.
      myProperty = property;
    }

    private void Init(Lifetime lifetime, PropertyId<TValue> id)
    {
      myId = id;

      // Closure over lifetimes used to attach validators to the underlying property upon property lazy creation.
      myUnderlyingPropertyAffineToThread = new LocalLazy<SequentialLifetimes, Lifetime>(SignalStatics.SequentialLifetimesFactory, myLifetime);
      myUnderlyingPropertyReadOnlyLock = new LocalLazy<SequentialLifetimes, Lifetime>(SignalStatics.SequentialLifetimesFactory, myLifetime);

      // On termination the sinks are cleared under the lock, but the callbacks run outside it so
      // they can reenter the signal.
      lifetime.AddAction(delegate
        {
          myLock.Enter();
          Action<TValue>[] sinks;
          try
          {
            sinks = mySinks;
            mySinks = EmptyArray<Action<TValue>>.Instance;
          }
          finally
          {
            myLock.Exit();
          }
          
          foreach (var handler in sinks)
            OnAfterUnadvise(handler);
        });
    }

    /// <SUMMARY>
    /// Executes all sinks attached to the signal.
    /// </SUMMARY>
    /// <PARAM NAME="payload">The value to broadcast to listeners.</PARAM>

    private void NotifySinks([NotNull] TValue payload)
    {
      // The sinks array is immutable, so we don't need a lock just to read it - as
      // long as we read it *once*.
      var sinks = mySinks;

      // Notify all elements of the event array in-order.
      foreach (var sink in sinks)
      {
        try
        {
          sink(payload);
        }
        catch (Exception exception)
        {
          // Gobble and argggh.
          myLogger.LogOrThrowException(exception, new ForeignCodeExorigin());
        }
      }
    }

    /// <SUMMARY>
    /// Sinks the newly attached signal and fires back up the primary signal, effectively refilling it as an event.
    /// </SUMMARY>

    private void OnUnderlyingPropertyChanged(PropertyChangedEventArgs<TValue> args)
    {
      // Since we're a flyweight wrapper signal, we don't store a local value and can just pass on what we're
      // given. However we don't propagate the newly assign default.
      if (!args.HasNew || !args.HasOld)
        return;

      if (Equals(args.New, default(TValue)))
        NotifySinks(args.Old);
    }

    #region ISignal<TValue, TOwner> members

    public PropertyId<TValue> Id { get { return myId; } }

    /// <summary>
    /// Gets the underlying property for the signal. If no underlying property exists yet, one is automatically
    /// constructed.
    /// </summary>
    public IProperty<TValue> Property
    {
      get
      {
        AssertValid();

        // The spin lock keeps concurrent readers from creating two underlying properties.
        myLock.Enter();
        try
        {
          if (myProperty == null)
          {
            // A property created here is tied to this signal's lifetime, so it is disposed when the
            // signal terminates.
            var created = new Property<TValue>(myId, default(TValue));
            AttachToProperty(created);
            myLifetime.Add(created);
          }
        }
        finally
        {
          myLock.Exit();
        }

        return myProperty;
      }
    }

    void IThreadAffinityPrecondition.AffineToThread([NotNull] Lifetime lifetime, [NotNull] Thread thread)
    {
      if (thread == null)
        throw new ArgumentNullException("thread");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // Only one affinity may be pending or active at a time, and it must end before a new one is
      // set.
      if (myThreadAffinedTo != null)
        throw new InvalidOperationException("This object has an active thread affinity and cannot be affined to a new thread.");

      // Attach the affinity, or detach the existing one, when becoming alive or terminating, respectively.
      lifetime.AddBracket(delegate
      {
        myThreadAffinedTo = thread;

        if (myProperty != null)
          myUnderlyingPropertyAffineToThread.GetValue().Next(lifeTA => PropertyValidator.CreateThreadAffinityValidator(myProperty, lifeTA, thread));
      }, delegate
      {
        myThreadAffinedTo = null;

        myUnderlyingPropertyAffineToThread.GetValue().TerminateCurrent();
      });
    }

    void IReadOnlyPrecondition.LockReadOnly([NotNull] Lifetime lifetime, ReadonlyToken token)
    {
      // A null token is accepted and ignored, so no lock is created.
      if (token == null)
        return;
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (myReadOnlyLock != null)
        // The underlying property records the first occurance of this exception, since it seems more important in
        // trying to find the culprit. However it won't have the original token and state informatino, so we inject our
        // own exception just to hide that first exception.
        throw new InvalidOperationException("This object has an active read-only lock and cannot be re-locked until the previous lock is revoked.");

      // Attach the affinity, or detach the existing one, when becoming alive or terminating, respectively.
      lifetime.AddBracket(delegate
        {
          myReadOnlyLock = token;

          if (myProperty != null)
            myUnderlyingPropertyReadOnlyLock.GetValue().Next(lifeRO => PropertyValidator.CreateReadonlyValidator(myProperty, lifeRO, token));
        }, delegate
        {
          myReadOnlyLock = null;
          myUnderlyingPropertyReadOnlyLock.GetValue().TerminateCurrent();
        });
    }

    /// <SUMMARY>
    /// Raises the event.
    /// </SUMMARY>
    public void Fire(TValue value)
    {
      Fire(value, null);
    }

    #endregion
    #region Boilerplate.

    #region CLS-compliant interface.

    public override string ToString()
    {
      return myId.ToString();
    }

    #endregion

    /// <SUMMARY>
    /// Initializes and attaches an event sink to the signal on the specified lifetime.
    /// </SUMMARY>
    public void Advise(Lifetime lifetime, Action<TValue> handler)
    {
      AdviseCore(handler, lifetime);
    }

    /// <summary>
    /// Terminates the underlying life time.
    /// </summary>
    [Obsolete("Pass in a lifetime; will be made non-idisposable.")]
    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    /// <SUMMARY>
    /// Raises the event.
    /// </SUMMARY>
    /// <PARAM NAME="value">The new signal value.</PARAM>
    /// <PARAM NAME="cookie">Additional data the signal carries. Attaching an event sink to the signal will send this cookie to all sinks. Sinks need to examine it to determine how the event should be handled.</PARAM>
    public void Fire(TValue value, [CanBeNull] object cookie)
    {
      AssertValid();
      // The default value is reserved as the resting state of the signal; firing with it would be
      // indistinguishable from the reset.
      if (Equals(value, default(TValue)))
        throw new ArgumentException("The signal cannot be raised with Null because it is the default state of the signal.");

      // Verify affinity.
      var ta = myThreadAffinedTo;
      if (ta != null && ta != Thread.CurrentThread)
        throw new ThreadAccessException(ta);

      // Fire the signal by setting and clearing the property, or if no property, notify the sinks directly.
      var unbreg = myReadOnlyLock;
      // The cookie must be the same token that holds the lock; any other cookie, including null,
      // is rejected.
      if (unbreg != null && !Equals(unbreg, cookie))
        throw new ReadOnlyException("This signal can only be fired by the owner of the token.");

      var property = myProperty;
      if (property != null)
      {
        // Setting and then resetting produces two changes; OnUnderlyingPropertyChanged forwards
        // only the second.
        property.SetValue(value, cookie);
        property.SetValue(default(TValue), cookie);
      }
      else
        NotifySinks(value);
    }

    #endregion

    #region IUntypedSignal members

    IUntypedSignal ISignal<TValue>.AsUntyped
    {
      get { return this; }
    }

    PropertyId IUntypedSignal.Id
    {
      get { return Id; }
    }

    IUntypedProperty IUntypedSignal.Property
    {
      get { return Property.AsUntyped; }
    }

    Type IUntypedSignal.ArgumentType
    {
      get { return typeof(TValue); }
    }

    void IUntypedSignal.Advise(Action<object> action, Lifetime lifetime)
    {
      Advise(lifetime, args => action(args));
    }

    void IUntypedSignal.Fire(object value, object cookie)
    {
      // A value of the wrong type throws InvalidCastException from this cast.
      Fire((TValue) value, cookie);
    }

    #endregion
  }
}
