/*
 * Handles navigation to a link string, given an untyped host object.
 */
namespace JetBrains.UI.ActiveText
{
  public interface IProtocolHandler
  {
    void Navigate(string link, object host);
  }
}
