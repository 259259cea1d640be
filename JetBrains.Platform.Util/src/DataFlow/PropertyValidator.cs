using System;
using System.Collections;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Validation of <see cref="IProperty{TValue}"/> simplified.
  /// </summary>
  public static class PropertyValidator
  {
    /// <summary>
    /// Make sure the value is among declared enumeration values.
    /// </summary>
    public static void CreateEnumValidator<TValue>([NotNull] this IProperty<TValue> thіs, [NotNull] Lifetime lifetime)
    {
      // Verify args — for Resharper.
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));

      // Setup failures, such as a non-enum TValue, are logged rather than thrown, so the property
      // is then left without this validator.
      try
      {
        if (!typeof(TValue).IsEnum)
          throw new InvalidOperationException(
            "The property type “{0}” is not of an enumeration type. Validation is not supported.".FormatEx(
              typeof(TValue).AssemblyQualifiedName));
        IList cache = null;
        
        thіs.BeforeChange.Advise(lifetime, e => {
          // Changes without a new value are not validated.
          if (!e.HasNew)
            return;

          // The enumeration values are queried on the first validation only and cached afterwards.
          if (cache == null)
            cache = Enum.GetValues(typeof(TValue));
          
          // Only declared members pass; a combined flags value that is not itself a declared
          // member is rejected.
          if (!cache.Contains(e.New))
            throw new PropertyValidationException(
              thіs.AsUntyped, e.New, 
              
              "The value “{0}” is not valid for the “{1}” enumeration.".FormatEx(
                e.New,
                typeof(TValue).AssemblyQualifiedName));
        });
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    /// <summary>
    /// Make sure the value is lesser or equals a given <paramref name="max"/>.
    /// </summary>
    public static void CreateMaximumValidator<TValue>([NotNull] this IProperty<TValue> thіs,
                                                      [NotNull] Lifetime lifetime, TValue max)
      where TValue : IComparable<TValue>
    {
      // Verify args — for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));

      try
      {
        thіs.BeforeChange.Advise(lifetime, e => {
          if (!e.HasNew)
            return;
          
          // Equal to max passes; only values strictly above it are rejected. Unlike the other
          // validators, this throws InvalidOperationException, not PropertyValidationException.
          if (e.New.CompareTo(max) > 0)
            throw new InvalidOperationException(
              "The value “{0}” is not valid. The value must be not above “{1}”.".FormatEx(
                NumberUtil.FloatingToStringRoundtrip(e.New),
                max));
        });
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    /// <summary>
    /// Make sure the value is greater or equals a given <paramref name="min"/>.
    /// </summary>
    public static void CreateMinimumValidator<TValue>([NotNull] this IProperty<TValue> thіs,
                                                      [NotNull] Lifetime lifetime, TValue min)
      where TValue : IComparable<TValue>
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      try
      {
        thіs.BeforeChange.Advise(lifetime, e => {
          if (!e.HasNew)
            return;
          
          // Equal to min passes; only values strictly below it are rejected.
          if (e.New.CompareTo(min) < 0)
            throw new InvalidOperationException(
              "The value “{0}” is not valid. The value must be not below “{1}”.".FormatEx(
                NumberUtil.FloatingToStringRoundtrip(e.New),
                min));
        });
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    /// <summary>
    /// Make sure the value is a non-empty string.
    /// </summary>
    public static void CreateNotEmptyValidator([NotNull] this IProperty<string> thіs, [NotNull] Lifetime lifetime)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      try
      {
        thіs.BeforeChange.Advise(lifetime, args => {
          // Both null and "" are rejected; whitespace such as " " passes.
          if (args.HasNew && string.IsNullOrEmpty(args.New))
            throw new PropertyValidationException(
              thіs.AsUntyped, args.New, "The string property value must not be empty.");
        });
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    /// <summary>
    /// Forbid modification to this property instance except when particular instance of
    /// <paramref name="token"/> is used. This concept is also known as a "write token".
    /// </summary>
    public static void CreateReadonlyValidator<TValue>([NotNull] this IProperty<TValue> thіs,
                                                       [NotNull] Lifetime lifetime, ReadonlyToken token)
    {
      // Verify args — for Resharper.
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      try
      {
        // If the property implements IReadOnlyPrecondition, it is also locked by the property itself.
        if (StandardPreconditionOptions.UseStandardPreconditionsInHelperMethods)
          (thіs as IReadOnlyPrecondition)?.LockReadOnly(lifetime, token);

        thіs.BeforeChange.Advise(lifetime, args => {
          // Acknowledging changes are let through, so only real writes need the token.
          if (args.IsAcknowledging)
            return;

          // The write must carry this exact token as its cookie, matched by Equals; a write with
          // no cookie fails.
          if (!Equals(args.Cookie, token))
            Property<TValue>.ThrowReadonlyFail(args, token);
        });
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    /// <summary>
    /// Fail of the current thread is not <paramref name="thread"/>.
    /// </summary>
    public static void CreateThreadAffinityValidator<TValue>([NotNull] this IProperty<TValue> thіs,
                                                             [NotNull] Lifetime lifetime, [NotNull] Thread thread)
    {
      // Verify args — for Resharper.
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (thread == null)
        throw new ArgumentNullException("thread");

      try
      {
        // If the property implements IThreadAffinityPrecondition, it is also bound to the thread by the property itself.
        if (StandardPreconditionOptions.UseStandardPreconditionsInHelperMethods)
          (thіs as IThreadAffinityPrecondition)?.AffineToThread(lifetime, thread);

        // Acknowledging changes bypass the thread check.
        thіs.BeforeChange.Advise(lifetime, args => {
          if (args.IsAcknowledging)
            return;

          if (Thread.CurrentThread != thread)
            Property<TValue>.ThrowThreadAffinityFail(args, thread);
        });
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }


    /// <summary>
    /// Fail of the current thread is not thread of <paramref name="dispatcher"/>.
    /// </summary>
    public static void CreateThreadAffinityValidator<TValue>([NotNull] this IProperty<TValue> thіs,
                                                             [NotNull] Lifetime lifetime,
                                                             [NotNull] JetDispatcher dispatcher)
    {
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      // The dispatcher's thread is read once, now; the check stays bound to that thread.
      CreateThreadAffinityValidator(thіs, lifetime, dispatcher.Thread);
    }


    /// <summary>
    /// <see cref="CreateReadonlyValidator{TValue}">Freezes</see> the property indefinitely.
    /// </summary>
    public static void Freeze<TValue>([NotNull] this IProperty<TValue> thіs, 
                                      [NotNull] string message = "The property has been frozen.")
    {
      // The eternal lifetime never ends, so this freeze can never be lifted.
      Freeze(thіs, EternalLifetime.Instance, message);
    }
    
    
    /// <summary>
    /// <see cref="CreateReadonlyValidator{TValue}">Freezes</see> the property
    /// until <paramref name="lifetime"/> terminates.
    /// </summary>
    public static void Freeze<TValue>([NotNull] this IProperty<TValue> thіs,
                                      [NotNull] Lifetime lifetime,
                                      [NotNull] string message = "The property has been frozen.")
    {
      // For ReSharper.
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));

      // An empty message is rejected as well as null.
      if (string.IsNullOrEmpty(message))
        throw new ArgumentNullException(nameof(message));

      // A fresh token is made and never handed out, so no caller can write while the lifetime
      // lasts.
      thіs.CreateReadonlyValidator(lifetime, new ReadonlyToken("Frozen. " + message));
    }
  }
}
