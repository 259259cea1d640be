/*
 * Typed access to properties stored under their ids, with an untyped view of the same storage.
 */
namespace JetBrains.DataFlow
{
  /// <summary>
  /// Properties kept by their ids, created on first use.
  /// </summary>
  public interface IPropertyBag : IUntypedPropertyBag
  {
    /// <summary>
    /// Observable map from each id to its property, so additions and removals of properties can be
    /// watched.
    /// </summary>
    IDictionaryEvents<PropertyId, IUntypedProperty> Properties { get; }
    IUntypedPropertyBag AsUntyped { get; }
    bool Contains<T>(PropertyId<T> id);
    T Get<T>(PropertyId<T> id);
    /// <summary>
    /// The default value and the null setting apply only when the property is created on this call.
    /// </summary>
    IProperty<T> GetOrCreateProperty<T>(PropertyId<T> id, T defaultvalue = default(T), bool? isNullValueAllowed = null);
    IProperty<T> GetProperty<T>(PropertyId<T> id);
    bool Remove<T>(PropertyId<T> id);
    void Set<T>(PropertyId<T> id, T value);
    bool TryGet<T>(PropertyId<T> id, out T value);
    T TryGet<T>(PropertyId<T> id);
  }
}
