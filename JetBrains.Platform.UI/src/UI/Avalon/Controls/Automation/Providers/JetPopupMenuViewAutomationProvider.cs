/*
 * Presents a popup menu window to UI Automation as a single Menu element that supports the Invoke
 * pattern and has no child fragments. The static constructor runs when
 * AutomationProviders.Initialize forces it, and registers a factory keyed by the menu view type.
 * That factory wraps the requesting menu view in a new provider. Invoking runs the menu's
 * currently selected item. A disposed menu refuses invocation and stops reporting a host provider.
 */
using System;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using JetBrains.UI.CommonControls;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.Automation.Providers
{
  public class JetPopupMenuViewAutomationProvider : IRawElementProviderSimple, IInvokeProvider
  {
    public readonly JetPopupMenuView MenuView;

    static JetPopupMenuViewAutomationProvider()
    {
      AutomationProvidersRegistry.Items.Add(typeof(JetPopupMenuView), request => AutomationInteropProvider.ReturnRawElementProvider(request.Hwnd, request.WParam, request.LParam, new JetPopupMenuViewAutomationProvider((JetPopupMenuView)request.Owner)));
    }

    private JetPopupMenuViewAutomationProvider(JetPopupMenuView menuview)
    {
      MenuView = menuview;
    }

    public void Invoke()
    {
      // A disposed menu cannot execute anything, so the call fails before reaching its document.
      if (MenuView.IsDisposed)
        throw new InvalidOperationException(string.Format("The menu has been disposed of."));

      MenuView.Document.ExecuteSelectedItem();
    }

    public object GetPatternProvider(int patternId)
    {
      if (patternId == InvokePatternIdentifiers.Pattern.Id)
        return this;

      return null;
    }

    public object GetPropertyValue(int propertyId)
    {
      if (propertyId == AutomationElementIdentifiers.ControlTypeProperty.Id)
        return ControlType.Menu.Id;

      if (propertyId == AutomationElementIdentifiers.ClassNameProperty.Id)
        return MenuView.GetType().Name;

      if (propertyId == AutomationElementIdentifiers.IsInvokePatternAvailableProperty.Id)
        return true;

      if (propertyId == AutomationElementIdentifiers.AutomationIdProperty.Id)
        return MenuView.GetType().Name;

      // The caption follows the prefix only when it is not the default value.
      if (propertyId == AutomationElementIdentifiers.NameProperty.Id)
        return "[JetPopupMenu] " + (MenuView.Caption.Value.ToStringIfNonDefault() ?? "");

      if (propertyId == AutomationElementIdentifiers.LabeledByProperty.Id)
        return null;

      if (propertyId == AutomationElementIdentifiers.IsKeyboardFocusableProperty.Id)
        return false;

      if (propertyId == AutomationElementIdentifiers.IsControlElementProperty.Id)
        return true;

      if (propertyId == AutomationElementIdentifiers.IsContentElementProperty.Id)
        return false;

      return null;
    }

    public IRawElementProviderSimple HostRawElementProvider
    {
      get
      {
        // The window handle is read only while the menu is alive; once the menu is disposed, no
        // host provider is reported.
        if (MenuView.IsDisposed)
          return null;
        return AutomationInteropProvider.HostProviderFromHandle(MenuView.Handle);
      }
    }

    public ProviderOptions ProviderOptions
    {
      get { return ProviderOptions.ServerSideProvider; }
    }
  }
}
