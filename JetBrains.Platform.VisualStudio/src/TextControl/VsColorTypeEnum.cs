/*
 * Two-value enum where FOREGROUND is 0 and BACKGROUND is 1 by implicit numbering.
 */
namespace JetBrains.VsIntegration.TextControl
{
  public enum VsColorTypeEnum
  {
    FOREGROUND,
    BACKGROUND
  }
}
