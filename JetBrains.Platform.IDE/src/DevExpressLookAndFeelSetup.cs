/*
 * Sets the DevExpress default look and feel when the component is created: Windows XP style when
 * painter themes are enabled, otherwise the 3D style.
 */
using DevExpress.LookAndFeel;
using DevExpress.Utils.WXPaint;
using JetBrains.Application;
using JetBrains.Application.Components;

namespace JetBrains.IDE
{
  [ShellComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.TEST)]
  class DevExpressLookAndFeelSetup
  {
    public DevExpressLookAndFeelSetup()
    {
      if (Painter.ThemesEnabled)
        UserLookAndFeel.Default.SetWindowsXPStyle();
      else
        UserLookAndFeel.Default.SetStyle3D();
    }
  }
}
