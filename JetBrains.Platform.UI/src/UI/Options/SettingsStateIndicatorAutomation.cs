/*
 * Automation model for a settings state indicator. It holds the IDependentSettings it reports on,
 * set once in the constructor, which rejects null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.Options
{
  public class SettingsStateIndicatorAutomation : AAutomation
  {
    public SettingsStateIndicatorAutomation([NotNull] IDependentSettings data)
    {
      if (data == null) throw new ArgumentNullException("data");
      Data = data;
    }

    [NotNull]
    public IDependentSettings Data { get; private set; }
  }
}
