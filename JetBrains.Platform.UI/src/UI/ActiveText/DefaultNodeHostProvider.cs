/*
 * Singleton INodeHostProvider that returns the node tag unchanged as the navigation host;
 * ActiveTextClickHandler uses it when given no provider.
 */
namespace JetBrains.UI.ActiveText
{
  internal class DefaultNodeHostProvider : INodeHostProvider
  {
    public static readonly DefaultNodeHostProvider Instance = new DefaultNodeHostProvider();

    private DefaultNodeHostProvider()
    {
    }

    #region INodeHostProvider Members

    public object GetHost(object tag)
    {
      return tag;
    }

    #endregion
  }
}
