/*
 * Creates popup menus that all share one set of services captured at construction, and shows them
 * with a fill callback. Create binds each menu to this component's lifetime and CreateWithLifetime
 * binds it to a caller's. Both first assert that the component's lifetime is still alive. Show
 * nests a lifetime under the caller's, lets the callback fill the menu with it and shows the menu.
 * ShowModal does the same under a temporary lifetime.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.Threading;
using JetBrains.UI.Theming;
using JetBrains.UI.Tooltips;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.UI.PopupMenu
{
  [ShellComponent]
  public class JetPopupMenus
  {
    /// <summary>
    /// Public factory; optional services may be null and are handed to each menu as they are.
    /// </summary>
    [NotNull]
    public readonly Func<JetPopupMenu> myCreate;

    [NotNull]
    public readonly Func<Lifetime, JetPopupMenu> myCreateWithLifetime;

    public JetPopupMenus([NotNull] Lifetime lifetime,
      [NotNull] IIsApplicationActiveState isApplicationActiveState,
      [Optional] [CanBeNull] ISettingsStore settingsStore,
      [Optional] [CanBeNull] ITooltipManager tooltipman,
      [Optional] [CanBeNull] IThreading invocator,
      [Optional] [CanBeNull] IMainWindow ownerwin,
      [Optional] [CanBeNull] WindowsMessageHookManager windowsMessageHookManager,
      [Optional] [CanBeNull] PopupWindowManager.PopupWindowManager popupWindowManager,
      [NotNull] ITheming theming)
    {
      myCreate = () =>
        {
          lifetime.AssertIsAlive();
          return new JetPopupMenu(lifetime, isApplicationActiveState, settingsStore, tooltipman, theming, invocator, ownerwin, windowsMessageHookManager, popupWindowManager);
        };
      myCreateWithLifetime = lt =>
        {
          lifetime.AssertIsAlive();
          return new JetPopupMenu(lt, isApplicationActiveState, settingsStore, tooltipman, theming, invocator, ownerwin, windowsMessageHookManager, popupWindowManager);
        };
    }

    [NotNull]
    public JetPopupMenu Create()
    {
      return myCreate();
    }

    [NotNull]
    public JetPopupMenu CreateWithLifetime(Lifetime lifetime)
    {
      return myCreateWithLifetime(lifetime);
    }

    public void Show([NotNull] Lifetime lifetime,
      [Optional] [DefaultValue(JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems)] JetPopupMenu.ShowWhen when,
      [NotNull] Action<Lifetime, JetPopupMenu> FFillMenu)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FFillMenu == null)
        throw new ArgumentNullException("FFillMenu");

      // The menu object is created against the component's lifetime. The filler receives the
      // nested lifetime, and defMenu goes to Show.
      Lifetimes.Define(lifetime, "JetPopupMenus.Show", (defMenu, lifeMenu) =>
        {
          JetPopupMenu menu = Create();
          FFillMenu(lifeMenu, menu);
          menu.Show(when, defMenu);
        });
    }

    public void ShowModal(
      [Optional] [DefaultValue(JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems)] JetPopupMenu.ShowWhen when,
      [NotNull] Action<Lifetime, JetPopupMenu> FFillMenu)
    {
      if (FFillMenu == null)
        throw new ArgumentNullException("FFillMenu");

      // The fill lifetime from Lifetimes.Using stays alive for the whole ShowModal call.
      Lifetimes.Using(lifeMenu =>
        {
          JetPopupMenu menu = Create();
          FFillMenu(lifeMenu, menu);
          menu.ShowModal(when);
        });
    }
  }
}
