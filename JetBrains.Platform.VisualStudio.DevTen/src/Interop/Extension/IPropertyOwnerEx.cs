using System;
using JetBrains.Annotations;
using JetBrains.Util;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.Interop.Extension
{
  /// <summary>IPropertyOwner extensions.</summary>
  public static class IPropertyOwnerEx
  {
    /// <summary>Gets the specified property.</summary>
    /// <param name="propowner">The property bag owner.</param>
    /// <typeparam name="TType">The type that should be used as key.</typeparam>
    /// <returns>The property value.</returns>
    /// <exception cref="InvalidOperationException">Depending on whether the bag contains the required value.</exception>
    [JetBrains.Annotations.NotNull]
    public static TType GetPropertyByType<TType>([JetBrains.Annotations.NotNull] this IPropertyOwner propowner)
    {
      if (propowner == null) throw new ArgumentNullException("propowner");

      TType val;
      // The bag is keyed by the Type object itself, so only an entry stored under exactly
      // typeof(TType) matches, not a base or derived type.
      if (!propowner.Properties.TryGetProperty(typeof(TType), out val))
      {
        var ex = new InvalidOperationException(
          String.Format(
            "The property bag does not have an entry for {0}.", typeof(TType).Name.QuoteIfNeeded()));
        throw ex;
      }
      return val;
    }

    /// <summary>Gets the specified property, creating it if it is missing.</summary>
    /// <param name="propowner">The property bag owner.</param>
    /// <typeparam name="TType">The type that should be used as key.</typeparam>
    /// <returns>The property value.</returns>
    [JetBrains.Annotations.NotNull]
    public static TType GetPropertyByType<TType>([JetBrains.Annotations.NotNull] this IPropertyOwner propowner,
                                                 [JetBrains.Annotations.NotNull] Func<TType> FCreateIfMissing)
    {
      if (propowner == null) throw new ArgumentNullException("propowner");
      if (FCreateIfMissing == null) throw new ArgumentNullException("FCreateIfMissing");

      TType val;
      if (!propowner.Properties.TryGetProperty(typeof(TType), out val))
      {
        // The factory runs only on a miss, and its result is stored so later calls return the same
        // instance.
        propowner.Properties.AddProperty(typeof (TType), val = FCreateIfMissing());
      }
      return val;
    }

    /// <summary>Gets the specified property, if present.</summary>
    /// <param name="propowner">The property bag owner.</param>
    /// <typeparam name="TType">The type that should be used as key.</typeparam>
    /// <returns>The property value, or the default value if missing.</returns>
    [JetBrains.Annotations.CanBeNull]
    public static TType TryGetPropertyByType<TType>([JetBrains.Annotations.NotNull] this IPropertyOwner propowner)
    {
      if (propowner == null) throw new ArgumentNullException("propowner");

      TType val;
      if (!propowner.Properties.TryGetProperty(typeof(TType), out val))
      {
        // A miss gives null for reference types but the zero value for value types, which cannot
        // be told apart from a stored zero.
        return default(TType);
      }
      return val;
    }
  }
}
