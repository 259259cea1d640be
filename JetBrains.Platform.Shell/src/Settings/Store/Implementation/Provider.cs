/*
 * Exposes a collection with change events, created once for the given lifetime and name and handed
 * out through Items.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application.Settings.Store.Implementation {
  public class Provider<TItem> : IProvider<TItem> {
    private readonly ICollectionEvents<TItem> myItems;

    public Provider(Lifetime lifetime, string name) {
      myItems = new CollectionEvents<TItem>(lifetime, name);
    }

    [NotNull]
    public ICollectionEvents<TItem> Items {
      get { return myItems; }
    }
  }
}
