/*
 * Converts between highlighter ids and editor classification names. The two methods are inverses:
 * one adds the product name and a single space in front of the id, and the other checks for that
 * prefix and strips it.
 */
#region Using Directives

using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

#endregion

namespace JetBrains.VsIntegration.DevTen.Markup
{
  public static class VsHighlighterClassificationHelper
  {
    [NotNull]
    public static string ClassificationName_To_HighlighterId ([NotNull] string name, [NotNull] IProductNameAndVersion product)
    {
      // An empty name is rejected with ArgumentNullException, just like a null one.
      if (name.IsEmpty()) throw new ArgumentNullException("name", name);
      if (product == null) throw new ArgumentNullException("product");

      // The name must be longer than the product name plus two, so the id part needs at least two
      // characters; for example, with product "Foo", "Foo Ab" passes and "Foo A" throws. The name
      // must also have a space right after the product name.
      if (name.Length <= product.ProductName.Length + 2 ||
          name[product.ProductName.Length] != ' ' ||
          !name.StartsWith(product.ProductName))
        throw new ArgumentOutOfRangeException("name", name, string.Format("The classification definition does not belong to the {0} product.", product.ProductName.QuoteIfNeeded()));

      // Eliminate the ProductName prefix, and the single space, call the rest of string the ID.
      return name.Substring(product.ProductName.Length + 1);
    }

    [NotNull]
    public static string HighlighterId_To_ClassificationName ([NotNull] string id, [NotNull] IProductNameAndVersion product)
    {
      // An empty id is rejected, so every name produced here has text after the space.
      if (id.IsEmpty()) throw new ArgumentNullException("id", id);
      if (product == null) throw new ArgumentNullException("product");

      // Prefix the ID with the ProductName and a single space.
      return product.ProductName + " " + id;
    }
  }
}
