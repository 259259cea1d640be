/*
 * Exposes the current screen resolution as a DpiResolution value.
 */
using JetBrains.Util.Interop;

namespace JetBrains.UI.Components.Theming
{
  public interface IScreenResolution
  {
    DpiResolution ScreenResolution { get; }
  }
}
