/*
 * Handler signature for tab page events that carry TabPageEventArgs.
 */
namespace JetBrains.CommonControls
{
  public delegate void TabPageEventHandler(object sender, TabPageEventArgs args);
}
