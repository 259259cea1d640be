/*
 * Exposes the catalogues as non-null viewable collections, plus a separate preview view of them.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application.Parts
{
  public interface IPartsCatalogueSet
  {
    [NotNull]
    IViewable<IPartsCatalogue> Catalogues { get; }
    [NotNull]
    IViewable<IPartsCatalogue> CataloguesPreview { get; }

  }
}
