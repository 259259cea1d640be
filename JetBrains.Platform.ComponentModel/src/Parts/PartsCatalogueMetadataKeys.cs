/*
 * Defines a shared user-data key for part catalogues, identified by the string it is created with.
 */
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public static class PartsCatalogueMetadataKeys
  {
    public static readonly Key<object> SingleAndNotLiveComposition = new Key<object>("Instant compose");
  }
}
