/*
 * Registers the parent component container as an options page view factory that is available for
 * any data context, for as long as the given lifetime lasts.
 */
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;
namespace JetBrains.UI.Options
{
  [ShellComponent]
  internal sealed class OptionsPageViewFactoryShell
  {
    /// <summary>
    /// Entries with a smaller priority value are chosen ahead of this one.
    /// </summary>
    private const double ourPriority = 1;

    public OptionsPageViewFactoryShell(Lifetime lifetime, IComponentContainer containerParent,
      OptionsPageViewFactoryManager optionsPageViewFactoryManager)
    {
      optionsPageViewFactoryManager.Factories.Add(lifetime,
        new OptionsPageViewFactoryManager.FactoryEntry(containerParent, ourPriority, JetFunc<IDataContext>.True));
    }
  }
}
