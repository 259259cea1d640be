/*
 * Keeps two observable lists of parts catalogues, a preview list and a main list, and every add or
 * remove here changes both. Additions go to the preview first and then to the main list. Removals
 * leave the main list first and then the preview, so preview subscribers see a catalogue before
 * main subscribers do and keep it until the main list has dropped it. Enumerating the set walks
 * the main list only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application.Parts
{
  /// <summary>
  /// A collection of catalogues 
  /// </summary>
  public class PartsCatalogueSet : IPartsCatalogueSet, IEnumerable<IPartsCatalogue>
  {
    private readonly CollectionEvents<IPartsCatalogue> myCatalogues;
    private readonly CollectionEvents<IPartsCatalogue> myCataloguesPreview;

    public PartsCatalogueSet(Lifetime lifetime)
    {
      myCataloguesPreview = new CollectionEvents<IPartsCatalogue>(lifetime, "PartCatalogSetCatalogsPreview");
      myCatalogues = new CollectionEvents<IPartsCatalogue>(lifetime, "PartCatalogSetCatalogs");
    }

    public void Add(params IPartsCatalogue[] catalogues)
    {
      AddCatalogues(catalogues);
    }

    public void Add([NotNull] Lifetime lifetime, params IPartsCatalogue[] catalogues)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      // The catalogues are added now and removed again when the lifetime terminates.
      lifetime.AddBracket(
        () => AddCatalogues(catalogues),
        () => RemoveCatalogues(catalogues)
      );
    }

    public void Remove(params IPartsCatalogue[] catalogues)
    {
      RemoveCatalogues(catalogues);
    }

    /// <summary>
    /// The sequence is enumerated once per list, so a lazily produced sequence must yield the same
    /// catalogues both times.
    /// </summary>
    public void AddCatalogues(IEnumerable<IPartsCatalogue> catalogues)
    {
      myCataloguesPreview.AddRange(catalogues);
      myCatalogues.AddRange(catalogues);
    }

    public void RemoveCatalogues(IEnumerable<IPartsCatalogue> catalogues)
    {
      foreach (var catalogue in catalogues)
        myCatalogues.Remove(catalogue);

      foreach (var catalogue in catalogues)
        myCataloguesPreview.Remove(catalogue);
    }

    public IViewable<IPartsCatalogue> CataloguesPreview
    {
      get { return myCataloguesPreview; }
    }

    public IViewable<IPartsCatalogue> Catalogues
    {
      get { return myCatalogues; }
    }

    public IEnumerator<IPartsCatalogue> GetEnumerator()
    {
      return myCatalogues.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
