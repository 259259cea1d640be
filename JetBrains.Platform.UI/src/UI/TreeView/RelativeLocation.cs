/*
 * Drop position relative to a tree node, passed to ITreeViewController.DragDrop.
 */
namespace JetBrains.UI.TreeView
{
  public enum RelativeLocation
  {
    None,
    Into,
    Before,
    After 
  }
}
