using System.Collections.Generic;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// An observable collection: signals before and after each add or remove.
  /// </summary>
  public interface ICollectionEvents<TValue> : ICollection<TValue>, IViewable<TValue>
  {
    ISignal<AddRemoveEventArgs<TValue>> AddRemove { get; }
    ISignal<BeforeAddRemoveEventArgs<TValue>> BeforeAddRemove { get; }
    PropertyId<TValue> Id { get; }
    bool IsNullValuesAllowed { get; }
    bool IsUniqueItems { get; }
    bool Add(TValue value, object cookie);
    bool Remove(TValue value, object cookie);
    bool Modify(AddRemove action, TValue item, object cookie);
    void AddRange(IEnumerable<TValue> items);
  }
}
