/*
 * As a shell component, merges the platform resource dictionary into the WPF application's
 * resources, creating the Application if none exists yet. Resources looked up through the
 * application then resolve from the platform dictionary.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Theming;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.UI
{
  [ShellComponent]
  public class PublishPlatformResourceDictionaryToAvalonApplicationV4
  {
    public PublishPlatformResourceDictionaryToAvalonApplicationV4([NotNull] Lifetime lifetime, [NotNull] IPlatformResourceDictionary platformResourceDictionary)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (platformResourceDictionary == null) throw new ArgumentNullException("platformResourceDictionary");

      var application = AvalonEx.GetCurrentApplicationOrCreate();
      System.Windows.ResourceDictionary resources = application.Resources;
      System.Windows.ResourceDictionary platformResources = platformResourceDictionary.PlatformResources;
      // The Contains check stops the same dictionary being merged twice. If it is already merged,
      // this component leaves it alone and does not tie it to the lifetime.
      if (!resources.MergedDictionaries.Contains(platformResources))
        resources.MergedDictionaries.Add(lifetime, platformResources);
    }
  }
}
