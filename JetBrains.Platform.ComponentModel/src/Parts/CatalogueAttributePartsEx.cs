/*
 * Extension helpers for part catalogues. One narrows a catalogue to the parts carrying TAttribute.
 * The other fetches the one attribute of a given type from a part and throws when there is none or
 * more than one.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public static class CatalogueAttributePartsEx
  {
    [NotNull]
    public static IEnumerable<PartCatalogueType> GetPartsWithAttribute<TAttribute>([NotNull] this IPartsCatalogue thіs)
      where TAttribute : PartAttribute
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      return new CatalogueAttributeFilter<TAttribute>().GetParts(thіs);
    }

    [NotNull]
    public static PartCatalogueAttribute GetSingleAttribute([NotNull]this PartCatalogueType thіs, [NotNull] Type typeAttribute)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (typeAttribute == null)
        throw new ArgumentNullException("typeAttribute");

      var isAmbiguous = false;
      PartCatalogueAttribute attribute = null;
      // isAmbiguous is set on the first match, so a second match clears the result and stops the
      // loop. For example, one match returns that attribute, while two matches reach the break
      // with attribute null and isAmbiguous true, which selects the ambiguity message. No match
      // leaves both unset and selects the missing message.
      foreach (var attr in thіs.GetAttributes(typeAttribute))
      {
        if (isAmbiguous)
        {
          attribute = null;
          break;
        }

        isAmbiguous = true;
        attribute = attr;
      }

      if (attribute != null)
        return attribute;

      var typeName = thіs.LocalName;
      // For the message, a trailing Attribute suffix is dropped from the name, ignoring case.
      var attrName = typeAttribute.Name.TrimFromEnd("Attribute", StringComparison.OrdinalIgnoreCase);
      throw isAmbiguous
        ? new InvalidOperationException(string.Format("The type {0} is has ambiguous {1} attribute.", typeName, attrName))
        : new InvalidOperationException(
            string.Format("The type {0} is missing the required {1} attribute.", typeName, attrName));
    }
  }
}
