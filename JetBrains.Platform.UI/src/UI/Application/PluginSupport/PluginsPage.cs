/*
 * Registers the Plugins options page under the Environment group and builds its view. The
 * constructor calls InitView, which creates a PluginsPageView whose data context is a
 * PluginsPageUidata built from the same lifetime and plugins directory. The result is stored as
 * the page's Control.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application.PluginSupport;
using JetBrains.DataFlow;
using static JetBrains.DataFlow.PropertyBinding;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Options;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.Resources;
using JetBrains.Util;
namespace JetBrains.UI.Application.PluginSupport
{
  [OptionsPage(Pid, "Plugins", typeof(OptionsThemedIcons.Plugins), ParentId = "Environment",
    HelpKeyword = "Reference__Options__Environment__Plugins")
  ]
  public class PluginsPage : AOptionsPage
  {
    /// <summary>
    /// The same constant is used as the ID in the OptionsPage attribute and is passed to the base
    /// constructor, so the two always agree.
    /// </summary>
    public const string Pid /* Options page ID */ = "Plugins";

    public PluginsPage([NotNull] Lifetime lifetime, PluginsDirectory pluginsDirectory)
      : base(lifetime, Pid)
    {
      Control = InitView(lifetime, pluginsDirectory);
    }

    EitherControl InitView(Lifetime lifetime, PluginsDirectory pluginsDirectory)
    {
      var control = new PluginsPageView
        {
          DataContext = new PluginsPageUidata(lifetime, pluginsDirectory)
        };

      return control;
    }
  }
}
