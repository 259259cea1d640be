/*
 * Exposes a TipControlView to UI Automation as a read-only value element. A static constructor
 * registers a factory for the view type in the shared provider registry. The factory wraps the
 * request's owner and answers the window message through the interop layer. Automation clients
 * then read the element's name and value from the view's string form.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Tooltips;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.Automation.Providers
{
  using System.Windows.Automation;
  using System.Windows.Automation.Provider;

  public class TipControlViewAutomationProvider : IRawElementProviderSimple, IValueProvider
  {
    public TipControlView View;

    static TipControlViewAutomationProvider()
    {
      // The cast inside the factory throws if a request's owner is not a TipControlView.
      AutomationProvidersRegistry.Items.Add(typeof(TipControlView), request
        => AutomationInteropProvider.ReturnRawElementProvider(
          request.Hwnd, request.WParam, request.LParam, new TipControlViewAutomationProvider((TipControlView)request.Owner)));
    }

    private TipControlViewAutomationProvider([NotNull] TipControlView view)
    {
      if (view == null)
        throw new ArgumentNullException("view");

      View = view;
    }

    #region IRawElementProviderSimple Members
    public object GetPatternProvider(int patternId)
    {
      // Only the Value pattern is supported; any other pattern id gets null.
      if (patternId == ValuePatternIdentifiers.Pattern.Id)
        return this;

      return null;
    }

    public object GetPropertyValue(int propertyId)
    {
      if (propertyId == AutomationElementIdentifiers.NameProperty.Id)
        return "[TipControlView] " + View.ToStringIfNonDefault() ?? "";      

      return null;
    }

    public IRawElementProviderSimple HostRawElementProvider
    {
      get
      {
        return AutomationInteropProvider.HostProviderFromHandle(View.Handle);
      }
    }

    public ProviderOptions ProviderOptions
    {
      get
      {
        return ProviderOptions.ServerSideProvider;
      }
    }

    #endregion

    #region IValueProvider Members
    public void SetValue(string value)
    {
      // Writes are always refused, matching IsReadOnly.
      throw new NotSupportedException("This value is read-only.");
    }

    public bool IsReadOnly
    {
      get
      {
        return true;
      }
    }

    public string Value
    {
      get 
      { 
        // A null string from the view becomes empty, so clients never receive null.
        return View.ToStringIfNonDefault() ?? "";
      }
    }
    #endregion

  }
}
