/*
 * Attaches guards to collection event sources that reject add/remove operations unless they carry
 * a given token or run on a given thread. Each EnsureReadonly and EnsureThisThread overload
 * forwards to one of the two creator methods and returns the same instance, so calls can be
 * chained and keep their static type. Overloads without a lifetime pass the eternal lifetime, so
 * their guard is never removed. Each creator may first register a standard precondition, then
 * subscribes a handler to BeforeAddRemove for the lifetime. Errors during this setup are logged
 * and not rethrown.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;

namespace JetBrains.DataFlow {
  public static class CollectionValidator {
    /// <summary>
    /// Only the lifetime is checked before the try block, so only a null lifetime reaches the
    /// caller as an exception.
    /// </summary>
    public static void CreateReadonlyValidator<TItem>( [NotNull] this ICollectionEvents<TItem> thіs, [NotNull] Lifetime lifetime, ReadonlyToken token) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      try {
        // The precondition is registered only when the options flag is on, and only if the
        // collection implements IReadOnlyPrecondition; otherwise the `as` cast yields null and the
        // call is skipped.
        if (StandardPreconditionOptions.UseStandardPreconditionsInHelperMethods) {
          (thіs as IReadOnlyPrecondition)?.LockReadOnly(lifetime, token);
        }
        thіs.BeforeAddRemove.Advise(lifetime, (args) =>
        {
          // Acknowledging events always pass without a token check.
          if (args.IsAcknowledging) return;
          // Static Equals treats two nulls as equal: with a null token, an add carrying a null
          // cookie passes and one carrying any non-null cookie fails.
          if (!Equals(args.Cookie, token)) {
            CollectionEvents<TItem>.ThrowReadonlyFail(args, token);
          }
        });
      } catch (Exception ex) {
        // Failures are logged and swallowed, so the caller is not told when the guard could not be
        // installed.
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Unlike the read-only variant, all three arguments are checked here, outside the try block,
    /// so a null argument throws to the caller.
    /// </summary>
    public static void CreateThreadAffinityValidator<TItem>( [NotNull] this ICollectionEvents<TItem> thіs, [NotNull] Lifetime lifetime, [NotNull] Thread thread) {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (thread == null) throw new ArgumentNullException("thread");
      try {
        if (StandardPreconditionOptions.UseStandardPreconditionsInHelperMethods) {
          (thіs as IThreadAffinityPrecondition)?.AffineToThread(lifetime, thread);
        }
        // The handler stays subscribed until the lifetime terminates, and every non-acknowledging
        // add or remove runs it.
        Action<BeforeAddRemoveEventArgs<TItem>> handler = (args) =>
        {
          if (args.IsAcknowledging) return;
          // This compares Thread instances by identity against the thread passed in at setup, not
          // by managed thread ID.
          if (!ReferenceEquals(Thread.CurrentThread, thread)) {
            CollectionEvents<TItem>.ThrowThreadAffinityFail(args, thread);
          }
        };
        thіs.BeforeAddRemove.Advise(lifetime, handler);
      } catch (Exception ex) {
        // As with the read-only guard, setup errors are only logged.
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// With the eternal lifetime the read-only guard stays for the whole life of the collection.
    /// </summary>
    [NotNull]
    public static CollectionEvents<TValue> EnsureReadonly<TValue>( [NotNull] this CollectionEvents<TValue> thіs, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, EternalLifetime.Instance, token);
      return thіs;
    }

    /// <summary>
    /// The guard is removed when the given lifetime terminates, after which any cookie is accepted
    /// again.
    /// </summary>
    [NotNull]
    public static CollectionEvents<TValue> EnsureReadonly<TValue>( [NotNull] this CollectionEvents<TValue> thіs, Lifetime lifetime, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, lifetime, token);
      return thіs;
    }

    [NotNull]
    public static ICollectionEvents<TValue> EnsureReadonly<TValue>( [NotNull] this ICollectionEvents<TValue> thіs, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, EternalLifetime.Instance, token);
      return thіs;
    }
    [NotNull]
    public static ICollectionEvents<TValue> EnsureReadonly<TValue>( [NotNull] this ICollectionEvents<TValue> thіs, Lifetime lifetime, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, lifetime, token);
      return thіs;
    }

    [NotNull]
    public static ListEvents<TValue> EnsureReadonly<TValue>( [NotNull] this ListEvents<TValue> thіs, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, EternalLifetime.Instance, token);
      return thіs;
    }
    [NotNull]
    public static ListEvents<TValue> EnsureReadonly<TValue>( [NotNull] this ListEvents<TValue> thіs, Lifetime lifetime, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, lifetime, token);
      return thіs;
    }

    [NotNull]
    public static IListEvents<TValue> EnsureReadonly<TValue>( [NotNull] this IListEvents<TValue> thіs, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, EternalLifetime.Instance, token);
      return thіs;
    }
    [NotNull]
    public static IListEvents<TValue> EnsureReadonly<TValue>( [NotNull] this IListEvents<TValue> thіs, Lifetime lifetime, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, lifetime, token);
      return thіs;
    }

    [NotNull]
    public static DictionaryEvents<TKey, TValue> EnsureReadonly<TKey, TValue>( [NotNull] this DictionaryEvents<TKey, TValue> thіs, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, EternalLifetime.Instance, token);
      return thіs;
    }
    [NotNull]
    public static DictionaryEvents<TKey, TValue> EnsureReadonly<TKey, TValue>( [NotNull] this DictionaryEvents<TKey, TValue> thіs, Lifetime lifetime, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, lifetime, token);
      return thіs;
    }

    [NotNull]
    public static IDictionaryEvents<TKey, TValue> EnsureReadonly<TKey, TValue>( [NotNull] this IDictionaryEvents<TKey, TValue> thіs, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, EternalLifetime.Instance, token);
      return thіs;
    }
    [NotNull]
    public static IDictionaryEvents<TKey, TValue> EnsureReadonly<TKey, TValue>( [NotNull] this IDictionaryEvents<TKey, TValue> thіs, Lifetime lifetime, [CanBeNull] ReadonlyToken token) {
      CreateReadonlyValidator(thіs, lifetime, token);
      return thіs;
    }

    /// <summary>
    /// Thread.CurrentThread is read when this method is called, so the collection is bound to the
    /// thread that makes this call.
    /// </summary>
    [NotNull]
    public static CollectionEvents<TItem> EnsureThisThread<TItem>( [NotNull] this CollectionEvents<TItem> thіs) {
      CreateThreadAffinityValidator(thіs, EternalLifetime.Instance, Thread.CurrentThread);
      return thіs;
    }
    /// <summary>
    /// The thread binding ends when the lifetime terminates.
    /// </summary>
    [NotNull]
    public static CollectionEvents<TItem> EnsureThisThread<TItem>( [NotNull] this CollectionEvents<TItem> thіs, Lifetime lifetime) {
      CreateThreadAffinityValidator(thіs, lifetime, Thread.CurrentThread);
      return thіs;
    }

    [NotNull]
    public static ICollectionEvents<TItem> EnsureThisThread<TItem>( [NotNull] this ICollectionEvents<TItem> thіs) {
      CreateThreadAffinityValidator(thіs, EternalLifetime.Instance, Thread.CurrentThread);
      return thіs;
    }
    [NotNull]
    public static ICollectionEvents<TItem> EnsureThisThread<TItem>( [NotNull] this ICollectionEvents<TItem> thіs, Lifetime lifetime) {
      CreateThreadAffinityValidator(thіs, lifetime, Thread.CurrentThread);
      return thіs;
    }

    [NotNull]
    public static ListEvents<TItem> EnsureThisThread<TItem>( [NotNull] this ListEvents<TItem> thіs) {
      CreateThreadAffinityValidator(thіs, EternalLifetime.Instance, Thread.CurrentThread);
      return thіs;
    }
    [NotNull]
    public static ListEvents<TItem> EnsureThisThread<TItem>( [NotNull] this ListEvents<TItem> thіs, Lifetime lifetime) {
      CreateThreadAffinityValidator(thіs, lifetime, Thread.CurrentThread);
      return thіs;
    }

    [NotNull]
    public static IListEvents<TItem> EnsureThisThread<TItem>( [NotNull] this IListEvents<TItem> thіs) {
      CreateThreadAffinityValidator(thіs, EternalLifetime.Instance, Thread.CurrentThread);
      return thіs;
    }
    [NotNull]
    public static IListEvents<TItem> EnsureThisThread<TItem>( [NotNull] this IListEvents<TItem> thіs, Lifetime lifetime) {
      CreateThreadAffinityValidator(thіs, lifetime, Thread.CurrentThread);
      return thіs;
    }

    [NotNull]
    public static DictionaryEvents<TKey, TValue> EnsureThisThread<TKey, TValue>( [NotNull] this DictionaryEvents<TKey, TValue> thіs) {
      CreateThreadAffinityValidator(thіs, EternalLifetime.Instance, Thread.CurrentThread);
      return thіs;
    }
    [NotNull]
    public static DictionaryEvents<TKey, TValue> EnsureThisThread<TKey, TValue>( [NotNull] this DictionaryEvents<TKey, TValue> thіs, Lifetime lifetime) {
      CreateThreadAffinityValidator(thіs, lifetime, Thread.CurrentThread);
      return thіs;
    }

    [NotNull]
    public static IDictionaryEvents<TKey, TValue> EnsureThisThread<TKey, TValue>( [NotNull] this IDictionaryEvents<TKey, TValue> thіs) {
      CreateThreadAffinityValidator(thіs, EternalLifetime.Instance, Thread.CurrentThread);
      return thіs;
    }
    [NotNull]
    public static IDictionaryEvents<TKey, TValue> EnsureThisThread<TKey, TValue>( [NotNull] this IDictionaryEvents<TKey, TValue> thіs, Lifetime lifetime) {
      CreateThreadAffinityValidator(thіs, lifetime, Thread.CurrentThread);
      return thіs;
    }
  }
}
