namespace JetBrains.DocumentModel
{
  /// <summary>
  /// Which side of an edit the caller attaches the new text to. Range markers follow the document's
  /// own rule (see <see cref="IRangeMarker"/>) when it is not specified.
  /// </summary>
  public enum TextModificationSide
  {
    NotSpecified
  }
}
