/*
 * Wraps a component's BeginInit/EndInit pair in a disposable, so EndInit runs when the returned
 * object is disposed, for example at the end of a using block.
 */
using System;
using System.ComponentModel;
using JetBrains.Annotations;

namespace JetBrains.Extension
{
  public static class SupportInitializeExtensions
  {
    public static IDisposable InitScope([NotNull] this ISupportInitialize component)
    {
      if (component == null) throw new ArgumentNullException("component");
      component.BeginInit();
      return JetBrains.DataFlow.Disposable.CreateAction(component.EndInit);
    }
  }
}
