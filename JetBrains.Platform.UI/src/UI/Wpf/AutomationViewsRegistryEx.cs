using System;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.CommonControls;
using JetBrains.DataFlow;

namespace JetBrains.UI.Wpf
{
  public static class AutomationViewsRegistryEx
  {
    /// <summary>
    /// Creates the windowless view registered for the automation object's type (or the nearest base type that has one),
    /// constructed by the container with the lifetime and the automation object; null if no windowless view is registered.
    /// </summary>
    [CanBeNull]
    public static IWindowlessControl TryCreateWindowlessControlView([NotNull] this IAutomationViewsRegistry registry, [NotNull] Lifetime lifetime, [NotNull] object automation, [NotNull] IComponentContainer container)
    {
      if (registry == null) throw new ArgumentNullException("registry");
      if (automation == null) throw new ArgumentNullException("automation");

      for (Type type = automation.GetType(); type != null; type = type.BaseType)
      {
        Type typeView;
        if (registry.RegisteredViews.TryGetValue(new ViewKey(type, ViewKind.WindowlessControl), out typeView))
          return (IWindowlessControl) FactoryComponentContainer.CreateInstance(lifetime, typeView, container, automation);
      }
      return null;
    }
  }
}
