using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Provides a method to reorder entities according to their dependencies.<br/>
  /// Items are reordered in place. <br/>
  /// References to ids that no entity declares are ignored.<br/>
  /// The algorithm is NOT optimal, so deep dependency chains <br/>
  /// may take a long time.
  /// </summary>
  public static class DependentEntitiesSortUtil
  {
    /// <summary>
    /// Rearranges the order of the entities,
    /// according to the references between them.
    /// </summary>
    /// <param name="entities">to be sorted.</param>
    /// <param name="failedOn">null, if the entities are sorted successfully. But if the sorting fails, the entity at the position that cannot be filled.</param>
    /// <returns>true if successful; otherwise, false.</returns>
    public static bool Sort([NotNull] IList entities, out Entity failedOn)
    {
      // Fails before any entity is touched, so a null list is never left partly reordered.
      if (entities == null)
      {
        throw new ArgumentNullException("entities");
      }

      // All declared ids are gathered first so that references to ids no entity declares can be
      // told apart and ignored.
      var allDeclaredId = new JetHashSet<object>();
      foreach (Entity entity in entities)
      {
        allDeclaredId.UnionWith(entity.DeclaredIds);
      }

      var loadedIds = new JetHashSet<object>();
      // Each position i takes the first entity at or after i whose known references are all
      // loaded. For [A, B], where A references an id B declares, B is swapped to 0, giving [B, A].
      // An empty list returns true.
      for (int i = 0; i < entities.Count; i++)
      {
        int canloadId = FindEntityToLoad(entities, i, loadedIds, allDeclaredId);
        // No remaining entity qualifies, which means the rest reference each other in a cycle.
        // Positions before i are already reordered, so the list is left partly sorted.
        if (canloadId < 0)
        {
          failedOn = (Entity)entities[i];
          return false;
        }
        // The swap keeps the displaced entity in the unsorted tail, where a later pass can still
        // pick it.
        Entity found = (Entity) entities[canloadId];
        entities[canloadId] = entities[i];
        entities[i] = found;

        loadedIds.UnionWith(found.DeclaredIds);
      }

      failedOn = null;
      return true;
    }

    ///<summary>Finds the index of the entity to be loaded.</summary>
    private static int FindEntityToLoad(IList entities, int startIndex, ICollection<object> loadedIds, ICollection<object> allDeclaredIds)
    {
      for (int i = startIndex; i < entities.Count; i++)
      {
        var entity1 = (Entity)entities[i];
        if (CanLoadEntity(entity1, loadedIds, allDeclaredIds))
        {
          return i;
        }
      }

      return -1;
    }

    ///<summary>Finds out whether the entity can be loaded.</summary>
    private static bool CanLoadEntity(Entity entity, ICollection<object> loadedIds, ICollection<object> allDeclaredIds)
    {
      foreach (object pureId in entity.ReferencedIds)
      {
        // Ids the entity declares itself never block it, so self-references are allowed.
        if (!loadedIds.Contains(pureId) && !entity.DeclaredIds.Contains(pureId) && allDeclaredIds.Contains(pureId))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Storage for id's which are declared by the entity
    /// Storage for id's which are required by the entity
    /// </summary>
    public class Entity
    {
      public readonly JetHashSet<object> DeclaredIds = new JetHashSet<object>();
      public readonly ArrayList ReferencedIds = new ArrayList();
    }
  }
}
