/*
 * The two alignments a tab strip's pages can have, Top or Bottom.
 */
namespace JetBrains.CommonControls
{
  public enum TabStripPageAlignment
  {
    Top, Bottom
  }
}
