/*
 * Keeps the named update categories as an observable dictionary that only this class may add to,
 * and loads and saves them as a Categories XML element. Every internal add passes the private
 * myReadonly cookie, and the BeforeAddRemove handler set up in Init rejects any other add.
 * Categories can therefore enter only through Add, AddOrActivate or ReadFromXml, while removal
 * stays open to callers. ReadFromXml replaces the whole contents, and WriteToXml emits them sorted
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Updates
{
  public class UpdatesManagerCategories : DictionaryEvents<string, UpdatesCategory>
  {
    [NotNull] public readonly UpdatesManager UpdatesManager;
    /// <summary>
    /// Cookie that marks adds made by this class; the guard in Init compares it by reference, so no
    /// outside object can match it.
    /// </summary>
    private static readonly object myReadonly = new object();
    private string XmlElementName = "Categories";

    public UpdatesManagerCategories([NotNull] UpdatesManager upman)
      : base("UpdatesManager::Categories")
    {
      if (upman == null)
      {
        throw new ArgumentNullException("upman");
      }
      UpdatesManager = upman;

      // Installed from the constructor so the add guard exists before any category can be
      // inserted.
      Init();
    }

    [CanBeNull]
    public UpdatesCategory ShellProductCategory
    {
      // Not cached here: each read goes through the manager's product category owner, and the
      // result may be null.
      get { return UpdatesManager.ShellProductCategoryOwner.Category; }
    }

    [NotNull]
    public UpdatesCategory Add([NotNull] string name, [NotNull] Uri uriUpdatesFilter)
    {
      if (name == null)
      {
        throw new ArgumentNullException("name");
      }
      if (uriUpdatesFilter == null)
      {
        throw new ArgumentNullException("uriUpdatesFilter");
      }

      // Duplicate names are rejected rather than replaced; AddOrActivate is the path that reuses
      // an existing entry.
      if (ContainsKey(name))
      {
        throw new InvalidOperationException(
          string.Format("An updates category named {0} is already added.", name.QuoteIfNeeded()));
      }

      UpdatesCategory category = UpdatesCategory.CreateByUser(this.UpdatesManager, name, uriUpdatesFilter);
      // Keyed by the name the created category reports and passed with myReadonly so the guard
      // lets it through.
      Add(new KeyValuePair<string, UpdatesCategory>(category.Name, category), myReadonly);
      return category;
    }

    [NotNull]
    public UpdatesCategory AddOrActivate([NotNull] string name, [NotNull] Uri uriUpdatesFilter)
    {
      if (name == null)
      {
        throw new ArgumentNullException("name");
      }
      if (uriUpdatesFilter == null)
      {
        throw new ArgumentNullException("uriUpdatesFilter");
      }

      UpdatesCategory category;
      // A new name falls through to Add; an existing category keeps its object and only takes the
      // new filter URI and the active flag.
      if (!TryGetValue(name, out category))
      {
        return this.Add(name, uriUpdatesFilter);
      }

      // Set the active state using the version in the category definition that has been passed in. This allows the 
      // disabled (unavailable) category to receive updates information (in readonly manner).
      category.UpdatesFilterUri = uriUpdatesFilter;
      category.IsActive.Value = true;

      return category;
    }

    private void Init()
    {
      this.EnsureThisThread();

      BeforeAddRemove.Advise(args =>
        {
          // Acknowledging notifications and removals pass untouched, so only the pre-add check can
          // throw.
          if (args.IsAcknowledging || !args.IsAdding)
          {
            return;
          }
          if (args.Cookie != myReadonly)
          {
            throw new InvalidOperationException(
              "Adding a category object is not supported. Use the overridden Add method to create and add a new category. To remove a category, use the regular Remove method.");
          }
        });
    }

    public void ReadFromXml([NotNull] XmlReader reader)
    {
      if (reader == null)
      {
        throw new ArgumentNullException("reader");
      }

      // A reader not positioned on a Categories element leaves the collection as it is and
      // consumes nothing.
      if (reader.NodeType != XmlNodeType.Element || reader.LocalName != XmlElementName)
      {
        return;
      }

      // Remove any existing categories.
      while (this.Count > 0)
      {
        // Removals also pass myReadonly, and clearing first makes the categories read from XML a
        // full replacement of the old set.
        this.Remove(this.First(), myReadonly);
      }
      reader.ReadElementChildren(reader2 =>
        {
          UpdatesCategory category = UpdatesCategory.ReadFromStream(this.UpdatesManager, reader2);
          this.Add(new KeyValuePair<string, UpdatesCategory>(category.Name, category), myReadonly);
        });
    }

    public void WriteToXml([NotNull] XmlWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException("writer");
      }

      // An empty collection writes no Categories element; sorting by key keeps the output order
      // stable between saves.
      if (this.Count > 0)
      {
        writer.InElement(XmlElementName, () => this.OrderBy(pair => pair.Key).Select(pair => pair.Value)
          .ForEach(cat => cat.WriteToStream(writer)));
      }
    }
  }
}
