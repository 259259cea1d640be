/*
 * Resolves an untyped host object for a given tag.
 */
namespace JetBrains.UI.ActiveText
{
  public interface INodeHostProvider
  {
    object GetHost(object tag);
  }
}
