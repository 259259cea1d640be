using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel
{
  public static class RangeMarkerEx
  {
    [NotNull]
    public static IRangeMarker CreateRangeMarker(this TextRange range, [NotNull] IDocument document)
    {
      return new DocumentRange(document, range).CreateRangeMarker();
    }

    /// <summary>
    /// A marker on the document that holds the range. A document here has no projections onto
    /// other documents, so this is the document's own marker.
    /// </summary>
    [NotNull]
    public static IRangeMarker CreateRangeMarkerWithMappingToDocument(this DocumentRange range)
    {
      return range.CreateRangeMarker();
    }

    [NotNull]
    public static IRangeMarker CreateRangeMarkerWithMappingToDocument(this TextRange range, [NotNull] IDocument document)
    {
      return new DocumentRange(document, range).CreateRangeMarkerWithMappingToDocument();
    }
  }
}
