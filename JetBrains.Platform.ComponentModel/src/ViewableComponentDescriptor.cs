/*
 * Presents one IViewable<T> spanning a container and its chained containers. View subscribes the
 * viewer to the local container's descriptors of T and casts each descriptor's Instance. Then, for
 * each chained container that resolves IViewable<T>, it forwards the same lifetime and viewer to
 * that container's viewable.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.DataFlow;

namespace JetBrains.Application
{
  /// <summary>
  /// Merges multiple IViewable of the same component into a single viewable
  /// </summary>
  /// <typeparam name="T"></typeparam>
  internal class ViewableComponentDescriptor<T> : ILocalObjectDescriptor, IViewable<T>
  {
    private readonly ComponentContainer myContainer;
    private readonly IEnumerable<IComponentContainer> myChainedContainers;

    public ViewableComponentDescriptor(ComponentContainer container, IEnumerable<IComponentContainer> chainedContainers)
    {
      myContainer = container;
      myChainedContainers = chainedContainers;
    }

    public void View(Lifetime lifetime, Action<Lifetime, T> viewer)
    {
      myContainer.View<T>(lifetime, (descriptorLifetime, descriptor) => viewer(descriptorLifetime, (T) descriptor.Instance));

      foreach (var container in myChainedContainers)
      {
        // Chained containers with no IViewable<T> descriptor are skipped silently.
        var chainDescriptor = container.ResolveDynamic(typeof (IViewable<T>));
        if (chainDescriptor != null)
        {
          var chainViewable = (IViewable<T>) chainDescriptor.Instance;
          chainViewable.View(lifetime, viewer);
        }
      }
    }

    public object Instance
    {
      get { return this; }
    }
  }
}
