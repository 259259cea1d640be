/*
 * Names the two brush roles used in editor painting.
 */
namespace JetBrains.TextControl.Graphics
{
  public enum EditorBrushType
  {
    FOREGROUND,
    BACKGROUND
  }
}
