namespace JetBrains.CommonControls
{
  /// <summary>
  /// Gives the side of the text on which an item's image is drawn.
  /// </summary>
  public enum ImagePlacement
  {
    /// <summary>
    /// Image is left of text
    /// </summary>
    LEFT, 

    /// <summary>
    /// Image is right of text
    /// </summary>
    RIGHT
  }
}
