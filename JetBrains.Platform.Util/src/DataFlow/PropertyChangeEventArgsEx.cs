using System;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Additional functionality related to <see cref="PropertyChangedEventArgs{TValue}"/>.
  /// </summary>
  public static class PropertyChangeEventArgsEx
  {
    /// <summary>
    /// Shortcut for null test and <see cref="PropertyChangedEventArgs{TValue}.New"/> from <paramref name="args"/>.
    /// </summary>
    [CanBeNull]
    public static TValue GetNewOrNull<TValue>([NotNull] this PropertyChangedEventArgs<TValue> args)
    {
      if (args == null)
        throw new ArgumentNullException(nameof(args));
      
      // When there is no new value, default(TValue) comes back, so for value types a missing value
      // cannot be told apart from a real zero or false.
      return !args.HasNew ? default(TValue) : args.New;
    }

    /// <summary>
    /// Shortcut for null test and <see cref="PropertyChangedEventArgs{TValue}.Old"/> from <paramref name="args"/>.
    /// </summary>
    [CanBeNull]
    public static TValue GetOldOrNull<TValue>([NotNull] this PropertyChangedEventArgs<TValue> args)
    {
      if (args == null)
        throw new ArgumentNullException(nameof(args));
      
      // When there is no old value, as on a first assignment, default(TValue) comes back.
      return !args.HasOld ? default(TValue) : args.Old;
    }

    /// <summary>
    /// True only when the change brings a new value of true; a change to false, or one without a
    /// new value, gives false.
    /// </summary>
    public static bool IsRaising([NotNull] this PropertyChangedEventArgs<bool> args)
    {
      if (args == null)
        throw new ArgumentNullException(nameof(args));
      
      return args.HasNew && args.New;
    }
  }
}
