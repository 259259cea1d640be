// Stand-in for the other IDE product: how a navigation is made (from which pop-up window context, under which title,
// whether the editor takes the focus).
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;

namespace JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions
{
  public class NavigationOptions
  {
    public readonly PopupWindowContextSource Source;
    public readonly RichText Title;
    public readonly bool Activate;

    private NavigationOptions(PopupWindowContextSource source, RichText title, bool activate)
    {
      Source = source;
      Title = title;
      Activate = activate;
    }

    public static NavigationOptions FromWindowContext(PopupWindowContextSource source, RichText title, bool activate)
    {
      return new NavigationOptions(source, title, activate);
    }
  }
}
