/*
 * Combines reading and setting extra parameters, one per type, in one interface.
 */
namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// ParametersBag implements it with a dictionary keyed by the parameter's type.
  /// </summary>
  public interface IParametersBag : IParametersReadBag, IParametersWriteBag
  {
  }
}
