/*
 * Holds the shell-wide status bar state as four observable values: an indicator list, visibility,
 * text and emphasis. Each is created with the component's lifetime and reached only through the
 * explicit IStatusBar members.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.StatusBar;

namespace JetBrains.UI.Application
{
  [ShellComponent]
  public class StatusBar : IStatusBar
  {
    private readonly IListEvents<JetStatusBarIndicator> myIndicators;
    private readonly IProperty<bool> myIsVisible;
    private readonly IProperty<string> myText;
    private readonly IProperty<bool> myIsEmphasized;

    public StatusBar(Lifetime lifetime)
    {
      myIndicators = new ListEvents<JetStatusBarIndicator>(lifetime, "StatusBar.Indicators");
      myIsVisible = new Property<bool>(lifetime, "IsVisible");
      myText = new Property<string>(lifetime, "Text");
      myIsEmphasized = new Property<bool>(lifetime, "IsEmphasized");
    }

    /// <summary>
    /// Explicit interface implementations, so this class has no public members of its own and
    /// callers must go through IStatusBar.
    /// </summary>
    IListEvents<JetStatusBarIndicator> IStatusBar.Indicators => myIndicators;

    IProperty<bool> IStatusBar.IsVisible => myIsVisible;

    IProperty<string> IStatusBar.Text => myText;

    IProperty<bool> IStatusBar.IsEmphasized => myIsEmphasized;
  }
}
