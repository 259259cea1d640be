using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Util {

  /// <summary> 
  /// Keeps weak reference to <typeparamref name="T"/> object. 
  /// </summary>
  /// <remarks>
  /// Is not equal to <c>null</c> when Target reference in dead. 
  /// </remarks>
  [StructLayout(LayoutKind.Auto), DebuggerDisplay("Target: {(Target) == null ? \"<DEAD>\" : Target.ToString()}")]
  public struct WeakHolder<T> : IDisposable, IEquatable<T> where T : class {
    /// <summary>
    /// GCHandle is a struct, so copies of a holder share one handle; disposing any copy frees it
    /// for all of them.
    /// </summary>
    GCHandle myHandle;

    [NotNull] static readonly Statistics Statistics =
      Statistics.Allocate($"Collections.{nameof(WeakHolder<T>)}.<{typeof(T).Name}>");

    /// <summary>
    /// Creates new <see cref="WeakHolder{T}"/> with <see cref="GCHandleType.Weak"/> type.
    /// </summary>
    public WeakHolder([NotNull] T target) {
      // Null targets are rejected, so a null Target means only that the referent was collected or
      // the handle was never allocated or was freed.
      if (target == null) throw new ArgumentNullException("target");
      myHandle = GCHandle.Alloc(target, GCHandleType.Weak);
    }

    /// <summary>
    /// Creates new <see cref="WeakHolder{T}"/>.
    /// </summary>
    /// <param name="trackResurrection">whether should keep track of resurrection</param>
    public WeakHolder([NotNull] T target, bool trackResurrection) {
      if (target == null) throw new ArgumentNullException("target");
      // WeakTrackResurrection keeps Target non-null while the object is still reachable through
      // finalization; Weak clears it before finalizers run.
      myHandle = GCHandle.Alloc(target, trackResurrection ? GCHandleType.WeakTrackResurrection : GCHandleType.Weak);
    }

    /// <summary>
    /// Gets a reference to the target object.
    /// </summary>
    /// <value>A reference to the target object, if finalization has not been run on the target;
    /// otherwise, <c>null</c>.
    /// </value> 
    [CanBeNull]
    public T Target {
      get {
        // Reading Target on a default or freed handle throws InvalidOperationException; it is
        // mapped to null so an unset holder reads like a dead one.
        try {
          var handle = myHandle;
          return (T)handle.Target;
        } catch (InvalidOperationException) {
          return null;
        }
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is allocated.
    /// </summary>
    /// <value>A value indicating whether this instance is allocated.</value>
    public bool Allocated {
      get { return myHandle.IsAllocated; }
    }

    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <param name="other">The <see cref="T:T"/> to compare with the current <see cref="T:T"/>.
    /// If target is not alive anymore then false.
    /// </param>
    /// <returns>
    /// true if the specified T is equal to the current object; otherwise, false.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public bool Equals(T other) {
      if (other == null) return false;
      var target = Target;
      if (target == null) return false;
      return other.Equals(target);
    }

    /// <summary>
    /// DO NOT USE
    /// </summary>
    public override bool Equals(object obj) {
      // Comparing against object always throws, so any boxed comparison fails loudly; compare
      // through Equals(T) instead.
      throw new InvalidOperationException(string.Format("Boxed call to {0}.Equals", GetType()));
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public override int GetHashCode() {
      // The hash follows the live target and drops to 0 once it is collected, so it is not stable
      // over a holder's lifetime.
      var target = Target;
      if (target == null) return 0;
      return target.GetHashCode();
    }

    /// <summary>Frees the <see cref="T:System.Runtime.InteropServices.GCHandle"/>.</summary>
    public void Dispose() {
      // Free throws on a handle that is unallocated or already freed, so dispose exactly one copy,
      // once.
      myHandle.Free();
    }
  }
}
