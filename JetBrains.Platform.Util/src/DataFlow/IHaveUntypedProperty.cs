/*
 * Implemented by properties that can also be handled without their type argument.
 */
namespace JetBrains.DataFlow
{
  public interface IHaveUntypedProperty
  {
    IUntypedProperty AsUntyped { get; }
  }
}
