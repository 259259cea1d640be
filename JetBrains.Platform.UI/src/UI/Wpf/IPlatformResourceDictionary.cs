/*
 * Exposes the platform's shared WPF resource dictionary, which is non-null by annotation.
 */
using System.Windows;
using JetBrains.Annotations;

namespace JetBrains.UI.Wpf
{
  public interface IPlatformResourceDictionary
  {
    [NotNull]
    ResourceDictionary PlatformResources { get; }
  }
}
