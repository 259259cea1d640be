namespace JetBrains.Application.Components
{
  /// <summary>
  /// A descriptor made for one dependee only (its lifetime, a lazy or a collection view): it belongs
  /// to the component that asked for it and, when disposable, is disposed with that component.
  /// </summary>
  public interface ILocalObjectDescriptor : IObjectDescriptor
  {
  }
}
