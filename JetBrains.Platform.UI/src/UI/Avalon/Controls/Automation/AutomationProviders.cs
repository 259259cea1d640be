/*
 * Forces the static constructors to run for each type in this assembly that implements one of the
 * three UI Automation provider interfaces; those constructors register provider factories in
 * AutomationProvidersRegistry. The runtime runs a class constructor at most once, so calling this
 * again does not register anything twice.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.Application;
using JetBrains.UI.Avalon.Controls.Automation.Providers;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.Automation
{
  [ShellComponent]
  public class AutomationProviders
  {
    public static void Initialize()
    {
      Type[] providertypes = new[]
                               {
                                 typeof(System.Windows.Automation.Provider.IRawElementProviderSimple),
                                 typeof(System.Windows.Automation.Provider.IRawElementProviderFragment),
                                 typeof(System.Windows.Automation.Provider.IRawElementProviderFragmentRoot),
                               };

      Assembly.GetExecutingAssembly().GetTypes()
        .Where(candtype => providertypes.Any(provtype => provtype.IsAssignableFrom(candtype)))
        .ForEach(type => RuntimeHelpers.RunClassConstructor(type.TypeHandle));
    }
  }
}
