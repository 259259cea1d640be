using System.Collections.Generic;

namespace JetBrains.Application.Components
{
  // Used to communicate a change in the container to observers. Similar to INotifyCollectionChanged
  // but doesn't rely on ObservableCollection (interception, taking the copies, etc)
  public class ComponentsChanged
  {
    private readonly IComponentContainer myContainer;
    private readonly IEnumerable<object> myAddedComponents;
    private readonly IEnumerable<object> myRemovingComponents;

    /// <summary>
    /// The sequences are stored as given and not copied, so lazy ones are evaluated when observers
    /// read them.
    /// </summary>
    public ComponentsChanged(IComponentContainer container, IEnumerable<object> addedComponents, IEnumerable<object> removingComponents)
    {
      myContainer = container;
      myAddedComponents = addedComponents;
      myRemovingComponents = removingComponents;
    }

    /// <summary>
    /// Container in which change occurred
    /// </summary>
    public IComponentContainer Container
    {
      get { return myContainer; }
    }

    public IEnumerable<object> AddedComponents
    {
      get { return myAddedComponents; }
    }

    /// <summary>
    /// A collection of all components being removed as part of this event
    /// </summary>
    public IEnumerable<object> RemovingComponents
    {
      get { return myRemovingComponents; }
    }
  }
}
