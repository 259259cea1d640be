namespace JetBrains.DataFlow
{
  /// <summary>
  /// A property bag seen without the properties' value types.
  /// </summary>
  public interface IUntypedPropertyBag
  {
    bool Contains(PropertyId id);
    object Get(PropertyId id);
    IUntypedProperty GetOrCreateProperty(PropertyId id, object defaultvalue, bool? isNullValueAllowed);
    bool Remove(PropertyId id);
    void Set(PropertyId id, object value);
    object TryGet(PropertyId id);
    bool TryGet(PropertyId id, out object value);
  }
}
