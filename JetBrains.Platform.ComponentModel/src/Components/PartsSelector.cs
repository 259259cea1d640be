using JetBrains.DataFlow;

namespace JetBrains.Application.Components
{
  /// <summary>
  /// A selector interface takes the components found and enumerates them in used order.
  /// </summary>
  public static class PartsSelector
  {
    /// <summary>
    /// Default parts selector, define way a compositioning is performed.
    /// </summary>
    public static readonly IPartsSelector Default = new LeafPartsSelector();

    /// <summary>
    /// Components from leaf containers are used.
    /// </summary>
    public static readonly IPartsSelector Leafs = new LeafPartsSelector();

    /// <summary>
    /// Components from all containers are used.
    /// </summary>
    public static readonly IPartsSelector All = new AllPartsSelector();
  }
}
