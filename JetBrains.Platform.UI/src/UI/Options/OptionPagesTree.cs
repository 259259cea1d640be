/*
 * Builds a parent–child tree of options page descriptors from a flat list of page entities, keyed
 * by page ID. The constructor first collapses duplicate IDs into a single entity. It then creates
 * each descriptor recursively, so a parent is always built before its child, and finally sorts the
 * tree. Pages without a usable parent become sections under the root. Later lookups go through the
 * ID map, which also holds the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Options.OptionPages;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  /// <summary>
  /// The immutable tree of options pages. Thread-safe for reading.
  /// </summary>
  public class OptionPagesTree
  {
    [NotNull]
    private readonly OptionsPageDescriptor myRootElement;

    private readonly Dictionary<string, OptionsPageDescriptor> myMapIdToDescriptor = new Dictionary<string, OptionsPageDescriptor>();

    public OptionPagesTree(IEnumerable<OptionsPageEntity> optionpages)
    {
      myRootElement = RootOptionsPage.CreateDescriptor();
      var mapIdToEntity = Init_MapIdToEntity(optionpages);
      Init_PageDescriptorsTree(mapIdToEntity);
      myRootElement.Sort();
    }

    [NotNull]
    private static Dictionary<string, OptionsPageEntity> Init_MapIdToEntity(IEnumerable<OptionsPageEntity> optionpages)
    {
      // Three pages with ID X form one group of three: the duplication is logged once, and only
      // the first page in enumeration order is kept.
      var groups = optionpages.GroupBy(e => e.Attribute.Id).ToList();
      groups
        .Where(g => g.HasMultiple())
        .ForEach(duplicate =>
          {
            var ex = new InvalidOperationException(string.Format(
              "There are {0:N0} option pages with the same ID “{1}”.",
              duplicate.Count(),
              duplicate.Key));
            Logger.LogException(ex);
          });

      return groups
        .ToDictionary(
          g => g.Key,
          g => g.First());
    }

    private void Init_PageDescriptorsTree(Dictionary<string, OptionsPageEntity> mapIdToEntity)
    {
      myMapIdToDescriptor.Add(myRootElement.Id, myRootElement);

      // IDs of pages currently on the recursion path; meeting one of them again means the parent
      // chain has a cycle.
      var hashFiniteRecursionIds = new JetHashSet<string>();

      Func<OptionsPageEntity, OptionsPageDescriptor> FCreatePageDescriptor = null;
      FCreatePageDescriptor = entity =>
        {
          if (hashFiniteRecursionIds.Contains(entity.Attribute.Id))
          {
            var primaryException = new InvalidOperationException("There is a cycle in option page parents chain.");
            throw primaryException;
          }

          // Descriptors are memoised by ID, so a parent reached from several children is built
          // only once.
          var descriptor = myMapIdToDescriptor.TryGetValue(entity.Attribute.Id);
          if (descriptor != null)
          {
            // already built - return
            return descriptor;
          }

          OptionsPageDescriptor parentPageDescriptor = null;
          OptionsPageEntity entityParent = null;
          if (!StringUtil.IsEmpty(entity.Attribute.ParentId))
          {
            entityParent = mapIdToEntity.TryGetValue(entity.Attribute.ParentId);
            // A parent ID that names no known page is logged, and the page falls back to being a
            // section.
            if (entityParent == null)
            {
              var ex = new InvalidOperationException("The optons page points to a non-existent parent.");
              Logger.LogException(ex);
            }
          }

          if (entityParent != null)
          {
            // The page's ID stays in the set only while its parent chain is being built. With A's
            // parent B and B's parent A, building A adds A, and building B adds B. Reaching A
            // again then throws. The catch around B's parent call leaves B a section under the
            // root, and A becomes a page under B.
            using (Lifetimes.CreateAtomic(l => hashFiniteRecursionIds.Add(l, entity.Attribute.Id)))
            {
              parentPageDescriptor = Logger.Catch(() => FCreatePageDescriptor(entityParent));
            }
          }

          // A null parent makes the page a top-level section. That happens when there is no
          // ParentId, when the parent is missing, or when the parent build failed.
          if (parentPageDescriptor == null)
          {
            descriptor = new OptionsSectionDescriptor(entity, myRootElement);
          }
          else
          {
            descriptor = new OptionsPageDescriptor(entity, parentPageDescriptor);
          }
          myMapIdToDescriptor.Add(entity.Attribute.Id, descriptor);
          return descriptor;
        };

      // Each entity is built inside its own Logger.Catch, so one failure does not stop the others.
      mapIdToEntity.Values.ForEach(entity => Logger.Catch(() => FCreatePageDescriptor(entity)));
    }

    /// <summary>
    /// Gets the root element of the tree.
    /// </summary>
    /// <value>The root element.</value>
    [NotNull]
    public OptionsPageDescriptor RootElement
    {
      get { return myRootElement; }
    }

    /// <summary>
    /// Gets the element by the ID.
    /// </summary>
    /// <param name="id">The ID.</param>
    /// <returns>The element.</returns>
    [NotNull]
    public OptionsPageDescriptor GetElementByID([NotNull] string id)
    {
      if (id == null) throw new ArgumentNullException("id");
      return myMapIdToDescriptor.GetValue(id, string.Format("There is no descriptor for an options page ID {0}", id.QuoteIfNeeded()));
    }

    /// <summary>
    /// Determines whether the specified ID identifies a page which exists in the tree.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <returns>
    ///   <c>true</c> if the ID exists in the tree; otherwise, <c>false</c>.
    /// </returns>
    public bool IsValidID([CanBeNull] string id)
    {
      // Null or empty IDs return false before the dictionary lookup.
      if (StringUtil.IsEmpty(id)) return false;
      return myMapIdToDescriptor.ContainsKey(id);
    }
  }
}
