/*
 * Event-argument types for change notification. One is an immutable triple of identity, old value
 * and new value. The other is a mutable Out slot that a handler can fill for the raiser to read
 * after the event.
 */
using System;
using System.Diagnostics;

using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow {
  [Obsolete("remove and use the one-type-param PropertyChangedEventArgs")]
  [DebuggerStepThrough]
  public class PropertyChangedEventArgs<TIdentity, TValue> : EventArgs {
    [CanBeNull]
    private readonly TIdentity myIdentity;

    [CanBeNull]
    private readonly TValue myNew;

    [CanBeNull]
    private readonly TValue myOld;

    public PropertyChangedEventArgs([CanBeNull] TIdentity identity, [CanBeNull] TValue old, [CanBeNull] TValue @new) {
      myIdentity = identity;
      myOld = old;
      myNew = @new;
    }

    [CanBeNull]
    public TIdentity Identity {
      get { return myIdentity; }
    }

    [CanBeNull]
    public TValue New {
      get { return myNew; }
    }

    [CanBeNull]
    public TValue Old {
      get { return myOld; }
    }
  }

  [DebuggerStepThrough]
  public class OutEventArgs<TOut> : EventArgs {
    public OutEventArgs(TOut @out) {
      Out = @out;
    }

    /// <summary>
    /// Starts Out at default(TOut), for example null for a reference type or 0 for a number.
    /// </summary>
    public OutEventArgs()
      : this(default(TOut)) {
    }

    public TOut Out { get; set; }
  }
}
