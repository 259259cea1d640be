/*
 * Collects the options pages the product shows by scanning every part catalogue for types marked
 * with OptionsPageAttribute, then appending pages registered at runtime. GetOptionPages binds each
 * part to its type and drops the root page. It keeps a page only if IsPageInConfiguration accepts
 * its attribute for the current configuration and product. Failures are logged per part and per
 * catalogue, so one broken part or catalogue does not stop the rest. StaticOptionPagesList skips
 * the scan and serves only pages added to its live collection, and OptionsPageEntity checks that
 * each page type implements IOptionsPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  [ShellComponent]
  public class OptionPagesList : IOptionPagesList
  {
    private readonly IPartsCatalogueSet myCatalogSet;
    private readonly ProductConfigurations myProductConfigurations;
    private readonly IApplicationDescriptor myProduct;
    /// <summary>
    /// Pages added through AddOptionsPage; GetOptionPages appends them after the scanned ones
    /// without checking for duplicate IDs.
    /// </summary>
    protected readonly IList<OptionsPageEntity> myManuallyAddedPages = new List<OptionsPageEntity>();

    public OptionPagesList([NotNull] IPartsCatalogueSet catalogueSet, [NotNull] ProductConfigurations productConfigurations, [NotNull] IApplicationDescriptor product)
    {
      if (catalogueSet == null) throw new ArgumentNullException("catalogueSet");
      if (productConfigurations == null) throw new ArgumentNullException("productConfigurations");
      if (product == null) throw new ArgumentNullException("product");
      myCatalogSet = catalogueSet;
      myProductConfigurations = productConfigurations;
      myProduct = product;
    }

    [NotNull]
    public virtual ICollection<OptionsPageEntity> GetOptionPages()
    {
      var pages = new List<OptionsPageEntity>();

      var filter = new CatalogueAttributeFilter<OptionsPageAttribute>();
      // The catalogue sequence is copied into a list inside a short lifetime, so the loop runs
      // over a fixed snapshot.
      foreach (IPartsCatalogue catalog in Lifetimes.Using(lifetime => myCatalogSet.Catalogues.ToLiveEnumerable(lifetime).ToList()))
      {
        try
        {
          foreach (PartCatalogueType part in filter.GetParts(catalog))
          {
            try
            {
              // Binding, the attribute lookup and the OptionsPageEntity type check can all throw
              // here; the inner catch logs the failure and moves on to the next part.
              Type typePage = part.Bind();
              // The root page is skipped because OptionPagesTree creates its own root descriptor.
              if (typePage == typeof(OptionPages.RootOptionsPage))
              {
                continue;
              }
              var attribute = typePage.GetCustomAttribute<OptionsPageAttribute>(false);
              if (IsPageInConfiguration(attribute, myProductConfigurations, myProduct))
              {
                pages.Add(new OptionsPageEntity(typePage, attribute));
              }
            }
            catch (Exception ex)
            {
              Logger.LogException(new InvalidOperationException(string.Format("Error processing the potential options page part {0}.", part), ex));
            }
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(new InvalidOperationException(string.Format("Could not enumerate the part catalog {0} in search of options pages.", catalog), ex));
        }
      }
      pages.AddRange(myManuallyAddedPages);
      return pages;
    }

    public virtual void AddOptionsPage([NotNull] Lifetime lifetime, [NotNull] System.Type typePage, [NotNull] OptionsPageAttribute attribute)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (typePage == null) throw new ArgumentNullException("typePage");
      if (attribute == null) throw new ArgumentNullException("attribute");
      // Stored through the Add overload that takes the lifetime, which ties the entry to that
      // lifetime.
      myManuallyAddedPages.Add(lifetime, new OptionsPageEntity(typePage, attribute));
    }

    protected virtual bool IsPageInConfiguration(OptionsPageAttribute attribute, [NotNull] ProductConfigurations productConfigurations, [NotNull] IApplicationDescriptor product)
    {
      // Internal pages appear only in internal mode. A null SupportedEditions means every edition;
      // otherwise at least one listed edition must be included, so an empty list hides the page.
      if (attribute.Internal && !productConfigurations.IsInternalMode()) return false;
      var editions = attribute.SupportedEditions;
      if (editions != null && !editions.Any(ed => productConfigurations.IsEditionIncluded(ed, product))) return false;
      return true;
    }
  }

  public class OptionsPageEntity
  {
    public OptionsPageEntity([NotNull] Type pageType, [NotNull] OptionsPageAttribute attribute)
    {
      if (pageType == null) throw new ArgumentNullException("pageType");
      if (attribute == null) throw new ArgumentNullException("attribute");
      // Rejects page types that do not implement IOptionsPage, so later code can rely on every
      // entity being a real options page.
      if (!typeof(IOptionsPage).IsAssignableFrom(pageType))
      {
        var ex = new InvalidOperationException(string.Format("The options page must implement {0}.", typeof(IOptionsPage).Name.QuoteIfNeeded()));
        throw ex;
      }
      PageType = pageType;
      Attribute = attribute;
    }

    [NotNull]
    public OptionsPageAttribute Attribute { get; private set; }

    [NotNull]
    public Type PageType { get; private set; }
  }

  public class StaticOptionPagesList : IOptionPagesList
  {
    public readonly ICollectionEvents<OptionsPageEntity> PagesList;

    public StaticOptionPagesList([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      PagesList = new CollectionEvents<OptionsPageEntity>(lifetime, "PagesList");
    }

    ICollection<OptionsPageEntity> IOptionPagesList.GetOptionPages()
    {
      // Returns the live PagesList itself rather than a copy, so callers see later additions and
      // removals.
      return PagesList;
    }

    void IOptionPagesList.AddOptionsPage([NotNull] Lifetime lifetime, [NotNull] System.Type typePage, [NotNull] OptionsPageAttribute attribute)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (typePage == null) throw new ArgumentNullException("typePage");
      if (attribute == null) throw new ArgumentNullException("attribute");
      PagesList.Add(lifetime, new OptionsPageEntity(typePage, attribute));
    }
  }
}
