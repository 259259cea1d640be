/*
 * Carries a change to a catalogue set: the set itself, the catalogues that were added, and the
 * catalogues about to be removed. The constructor stores the three references as given in readonly
 * fields, and the properties only read them back, so the sequences are not copied or checked.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class CataloguesChanged
  {
    private readonly IPartsCatalogueSet myCatalogueSet;
    private readonly IEnumerable<IPartsCatalogue> myAddedCatalogues;
    private readonly IEnumerable<IPartsCatalogue> myRemovingCatalogues;

    public CataloguesChanged(IPartsCatalogueSet catalogueSet, IEnumerable<IPartsCatalogue> addedCatalogues, IEnumerable<IPartsCatalogue> removingCatalogues)
    {
      myCatalogueSet = catalogueSet;
      myAddedCatalogues = addedCatalogues;
      myRemovingCatalogues = removingCatalogues;
    }

    public IPartsCatalogueSet CatalogueSet
    {
      get { return myCatalogueSet; }
    }

    public IEnumerable<IPartsCatalogue> AddedCatalogues
    {
      get { return myAddedCatalogues; }
    }

    public IEnumerable<IPartsCatalogue> RemovingCatalogues
    {
      get { return myRemovingCatalogues; }
    }
  }
}
