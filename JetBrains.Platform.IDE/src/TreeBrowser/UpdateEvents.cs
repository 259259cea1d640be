/*
 * Declares the update event delegate and the update kinds: none, display or structure.
 */
namespace JetBrains.IDE.TreeBrowser
{
  public delegate void UpdateEventHandler(object sender, UpdateEventArgs e);

  public enum UpdateKind
  {
    None,
    Display,
    Structure
  }
}
