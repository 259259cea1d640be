/*
 * Shell component holding one WPF ResourceDictionary, created with the instance and always
 * returned by PlatformResources, into which other components merge shared resources.
 */
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.UI.Wpf
{
  [ShellComponent]
  public class PlatformResourceDictionary : IPlatformResourceDictionary
  {
    private readonly ResourceDictionary myPlatformResources = new ResourceDictionary();

    [NotNull]
    public ResourceDictionary PlatformResources
    {
      get { return myPlatformResources; }
    }
  }
}
