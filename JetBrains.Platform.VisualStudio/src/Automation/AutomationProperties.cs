/*
 * Gives short aliases to the UI Automation property identifiers used by AutomationElementEx, its
 * search filters and its Hwnd reader. Callers write AutomationProperties.Name instead of
 * AutomationElementIdentifiers.NameProperty.
 */
using System.Windows.Automation;

namespace JetBrains.VsIntegration.Automation {
  public static class AutomationProperties {
    public static readonly AutomationProperty AutomationId = AutomationElementIdentifiers.AutomationIdProperty;
    public static readonly AutomationProperty ClassName = AutomationElementIdentifiers.ClassNameProperty;
    public static readonly AutomationProperty ControlType = AutomationElementIdentifiers.ControlTypeProperty;
    public static readonly AutomationProperty Name = AutomationElementIdentifiers.NameProperty;
    public static readonly AutomationProperty NativeWindowHandle = AutomationElementIdentifiers.NativeWindowHandleProperty;
    public static readonly AutomationProperty IsEnabled = AutomationElementIdentifiers.IsEnabledProperty;
  }
}
