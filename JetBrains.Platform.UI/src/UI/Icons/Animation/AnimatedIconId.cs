/*
 * Marker base for animated icon ids; RotatedIconId refuses these as its source.
 */
namespace JetBrains.UI.Icons.Animation
{
  public abstract class AnimatedIconId : IconId
  {
  }
}
