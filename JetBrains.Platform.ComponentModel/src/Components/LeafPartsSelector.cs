using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  /// <summary>
  /// Creates list of parts containing only the most derived types.
  /// For example, for list <c>IResource, ReadOnlyResource, Resource</c> it will return only <c>Resource</c>.
  /// </summary>
  public class LeafPartsSelector : IPartsSelector
  {
    /// <summary>
    /// Returns every leaf part, plus each part whose base types have exactly one inheritor in the
    /// catalogue, with that inheritor passed up the chain. Duplicates in the input collapse in the
    /// set.
    /// </summary>
    [NotNull]
    public IEnumerable<PartCatalogueType> SelectParts([NotNull] IEnumerable<PartCatalogueType> parts)
    {
      if (parts == null)
      {
        throw new ArgumentNullException("parts");
      }
      // Для всех парт-типов, заявленных в этом каталоге строим множество наследников, которые тоже заявлены в каталоге.
      var loadedParts = EnumerableExJet.ToHashSet(parts);
      var inheritors = new OneToSetMap<PartCatalogueType, PartCatalogueType>();
      foreach (var inheritor in loadedParts)
      {
        var inheritorBaseTypes = inheritor.BaseTypes;
        foreach (var baseType in inheritorBaseTypes)
        {
          // Базовые типы, не заявленные в данном каталоге, пропускаются.
          if (loadedParts.Contains(baseType))
          {
            inheritors.Add(baseType, inheritor);
          }
        }
      }

      // This map is never filled here, so the AddRange below adds nothing.
      var partVariants = new OneToSetMap<PartCatalogueType, PartCatalogueType>();
      {
        // Сначала в ответ добавляются листовые части — те, у которых пустой список наследников.
        var answer = new JetHashSet<PartCatalogueType>();
        foreach (var partType in loadedParts)
        {
          var partInheritors = inheritors[partType];
          if (partInheritors.IsEmpty())
          {
            answer.Add(partType);
          }
        }

        // Repeats until a full pass over the map collapses no more single-inheritor entries. Each
        // collapse removes one map entry, so the loop ends.
        bool modified = true;
        while (modified)
        {
          // Если у партового типа только один наследник, он добавляется в ответ
          // и удаляется из карты наследников для этого базового типа.
          modified = false;
          // Iterates over a snapshot because the body removes and adds map entries.
          foreach (var pair in inheritors.ToArray())
          {
            if (pair.Value.Count == 1)
            {
              var variant = pair.Value.Single();
              answer.Add(variant);
              inheritors.Remove(pair.Key, variant);
              // Базовые партные типы для variant могут быть рекурсивно помечены как single-bindable
              var variantBaseTypes = pair.Key.BaseTypes;
              foreach (var variantBaseType in variantBaseTypes)
              {
                if (loadedParts.Contains(variantBaseType))
                {
                  // The grandparent now points at the chosen variant instead of the intermediate
                  // type, so A <- B <- C collapses step by step to A -> C.
                  inheritors.Remove(variantBaseType, pair.Key);
                  inheritors.Add(variantBaseType, variant);
                }
              }
              
              modified = true;
            }
          }
        }

        // Any entry left has two or more inheritors, so the choice of part is ambiguous.
        if (inheritors.Count > 0)
        {
          throw new InvalidOperationException(string.Format("Cannot bind parts due having more than single bindable inheritor"));
        }

        answer.AddRange(partVariants
          .Select(pair => pair.Value.Single())
          .Where(inheritor => partVariants[inheritor].Count == 0));

        return answer;
      }
    }
  }
}
