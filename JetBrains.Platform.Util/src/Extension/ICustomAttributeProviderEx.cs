using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Extension
{
  /// <summary>
  /// Extension methods for <see cref="ICustomAttributeProvider"/> interface.
  /// </summary>
  public static class ICustomAttributeProviderEx
  {
    /// <summary>
    /// A provider with more than one such attribute makes this throw rather than return true.
    /// </summary>
    public static bool HasCustomAttributeNoInherit<TAttribute>([NotNull] this ICustomAttributeProvider attrprovider) where TAttribute: Attribute
    {
      if (attrprovider == null)
        throw new ArgumentNullException("attrprovider");
      return TryGetCustomAttributeNoInherit<TAttribute>(attrprovider) != null;
    }

    [CanBeNull]
    public static TAttribute TryGetCustomAttributeNoInherit<TAttribute>([NotNull] this ICustomAttributeProvider attrprovider) where TAttribute: Attribute
    {
      if (attrprovider == null)
        throw new ArgumentNullException("attrprovider");

      // inherit is false, so only attributes declared directly on the provider are seen.
      var attrs = attrprovider.GetCustomAttributes(typeof(TAttribute), false);
      if (attrs.Length == 1)
        return (TAttribute) attrs[0];

      // Duplicates are treated as an error rather than picking one of them.
      if (attrs.Length > 1)
      {
        string msg = string.Format(
          "The attribute provider {0} has multiple attributes of type {1}, which is not allowed.",
          attrprovider.ToString().QuoteIfNeeded(), typeof(TAttribute).QuoteIfNeeded());
        throw new InvalidOperationException(msg);
      }

      return null;
    }

    /// <exception cref="ArgumentNullException"><paramref name="attrprovider"/> is <c>null</c>.</exception>
    /// <exception cref="InvalidOperationException">Type doesn't have custom attribute of desired type.</exception>
    [NotNull]
    public static TAttribute GetCustomAttributeNoInherit<TAttribute>([NotNull] this ICustomAttributeProvider attrprovider) where TAttribute: Attribute
    {
      // Throws when the attribute is absent and also, through TryGetCustomAttributeNoInherit, when
      // it is declared more than once.
      var attr = TryGetCustomAttributeNoInherit<TAttribute>(attrprovider);
      if (attr == null)
      {
        var msg = string.Format(
          "The attribute provider {0} does not have the {1} custom attribute.",
          attrprovider.ToString().QuoteIfNeeded(), typeof(TAttribute).QuoteIfNeeded());
        throw new InvalidOperationException(msg);
      }
      return attr;
    }

    public static IEnumerable<TAttribute> GetCustomAttributes<TAttribute>(
      [NotNull] this ICustomAttributeProvider attributeProvider, bool inherit)
    {
      return attributeProvider.GetCustomAttributes(typeof(TAttribute), inherit).Cast<TAttribute>();
    }

    [NotNull]
    public static TAttribute GetCustomAttribute<TAttribute>([NotNull] this ICustomAttributeProvider attributeProvider, bool inherit) where TAttribute: Attribute
    {
      // Single throws InvalidOperationException when there are none or several; with inherit true,
      // inherited attributes count too.
      return attributeProvider.GetCustomAttributes(typeof(TAttribute), inherit).Cast<TAttribute>().Single();
    }

    /// <summary>
    /// Returns the attribute together with the type that declares it. Both are null when no type in
    /// the hierarchy has the attribute.
    /// </summary>
    public static Pair<TAttribute, Type> GetCustomAttributeFromHierarchy<TAttribute>([NotNull] this Type type) where TAttribute: Attribute
    {
      if (type == null)
        throw new ArgumentNullException("type");

      // try get the attribute directly, possibly from inherited class
      {
        // An inherited lookup runs first, so the walk below only starts when the attribute exists
        // somewhere in the hierarchy.
        var attrsInherit = type.GetCustomAttributes(typeof(TAttribute), true);
        if (attrsInherit.Length < 1)
        {
          // attribute was not found even after going thru inheritance hierarchy, so the attribute's not here
          return new Pair<TAttribute, Type>(null, null);
        }
      }
      // Walks up from the given type, checking only direct declarations at each step. The
      // declaring type nearest to the start wins.
      do
      {
        var attrs = type.GetCustomAttributes(typeof(TAttribute), inherit: false); // directly...
        if (attrs.Length < 1)
        {
          // ...wasn't found for this type, try one step up
          type = type.BaseType;
          // continue jumps to the while condition, so the walk stops before object itself is
          // examined.
          continue;
        }
        
        // here, we must find the attribute: traversal through hierarchy was made on the first call
        if (attrs.Length > 1)
        {
          string msg = string.Format(
            "Type {0} from hierarchy has multiple attributes of type {1}, which is not allowed.",
            type.ToString().QuoteIfNeeded(), typeof(TAttribute).QuoteIfNeeded());
          throw new InvalidOperationException(msg);
        }

        return new Pair<TAttribute, Type>((TAttribute) attrs[0], type);
      }
        while (type != TypeOf.Object);

      // attribute was requested thru inheritance, and was found - but exactly not in this or any of inherited types
      throw new InvalidOperationException("Types were found in hierarchy, but not for any particular type from it");
    }
  }
}
