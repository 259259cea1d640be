namespace JetBrains.Util
{
  /// <summary>
  /// An element of a presented structure (a tree node) that hands the object its presenter draws.
  /// </summary>
  public interface IPresentableStructureElement
  {
    object PresentationObject { get; }
  }
}
