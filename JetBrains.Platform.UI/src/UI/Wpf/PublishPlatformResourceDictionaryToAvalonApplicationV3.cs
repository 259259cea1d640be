/*
 * Shell component whose constructor merges the shared platform resource dictionary into the
 * resources of the WPF Application. The application comes from
 * AvalonEx.GetCurrentApplicationOrCreate, and the merge lets application-wide lookups resolve
 * platform resources.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.Util;

namespace JetBrains.UI.Wpf
{
  [ShellComponent]
  public class PublishPlatformResourceDictionaryToAvalonApplicationV3
  {
    public PublishPlatformResourceDictionaryToAvalonApplicationV3(
      [NotNull] Lifetime lifetime,
      [NotNull] IPlatformResourceDictionary platformResourceDictionary)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (platformResourceDictionary == null)
        throw new ArgumentNullException("platformResourceDictionary");

      System.Windows.Application application = AvalonEx.GetCurrentApplicationOrCreate();
      ResourceDictionary mergedDictionaries = application.Resources;
      ResourceDictionary resourceDictionary = platformResourceDictionary.PlatformResources;

      // The dictionary is merged at most once, through the Add overload that takes this
      // component's lifetime.
      if (!mergedDictionaries.MergedDictionaries.Contains(resourceDictionary))
        mergedDictionaries.MergedDictionaries.Add(lifetime, resourceDictionary);
    }
  }
}
