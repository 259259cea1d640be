// Stand-in for the other IDE product: how a navigation is made, under which title and whether the editor takes the
// focus (the pop-up window context it is made from is not kept: the stand-in shows no pop-ups).
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;

namespace JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions
{
  public class NavigationOptions
  {
    public readonly RichText Title;
    public readonly bool Activate;

    private NavigationOptions(RichText title, bool activate)
    {
      Title = title;
      Activate = activate;
    }

    public static NavigationOptions FromWindowContext(PopupWindowContextSource source, RichText title, bool activate)
    {
      return new NavigationOptions(title, activate);
    }
  }
}
