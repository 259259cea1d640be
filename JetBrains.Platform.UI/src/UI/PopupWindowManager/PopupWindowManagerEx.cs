using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.PopupWindowManager
{
  /// <summary>
  /// Extension methods for <see cref="PopupWindowManager"/>.
  /// </summary>
  public static class PopupWindowManagerEx
  {
    #region Public methods

    #region ShowPopupWindow

    /// <summary>
    /// Simplifies usage of <see cref="PopupWindowManager.CreatePopupWindow"/> method.
    /// </summary>
    /// <param name="this">Current <see cref="PopupWindowManager"/> instance.</param>
    /// <param name="lifetime">Calling lifetime.</param>
    /// <param name="form">Window form to show.</param>
    /// <param name="FCreateContext">Delegate to create window's context.</param>
    /// <param name="hideflags">See <see cref="PopupWindowManager.CreatePopupWindow"/> method.</param>
    /// <param name="hidemethod">Form hide method. Default is <see cref="FormHideMethod.Closing"/>.</param>
    /// <returns>
    /// The created and shown <see cref="IPopupWindow"/> is sucess or <c>null</c> if failed (mutexed).
    /// </returns>
    [CanBeNull]
    public static IPopupWindow ShowPopupWindow([NotNull] this PopupWindowManager @this, [NotNull] Lifetime lifetime,
      [NotNull] System.Windows.Forms.Form form, [NotNull] Func<Lifetime, IPopupWindowContext> FCreateContext,
      HideFlags hideflags = HideFlags.All, FormHideMethod hidemethod = FormHideMethod.Closing)
    {
      if (@this == null)
        throw new ArgumentNullException("this");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (form == null)
        throw new ArgumentNullException("form");
      if (FCreateContext == null)
        throw new ArgumentNullException("FCreateContext");

      // Filled inside the callback; stays null when showing is refused, which is the null result
      // documented above.
      IPopupWindow retval = null;
      // The nested lifetime is defined under the caller's lifetime, so the window and the context
      // created for it end no later than the caller's lifetime does.
      Lifetimes.Define(lifetime, "PopupWindowSession", (defWnd, lifeWnd) =>
      {
        // The context factory receives the nested lifetime, not the caller's, so anything it
        // subscribes is torn down together with this window session.
        retval = @this.CreatePopupWindow(defWnd, form, FCreateContext(lifeWnd), hideflags, false, null);

        // Set before showing so the chosen hide method already applies to any hide that showing
        // itself may trigger.
        retval.HideMethod = hidemethod;

        // A refused show (for example, blocked by a mutex group) yields null to the caller rather
        // than a window that is not on screen.
        if (!retval.ShowWindow())
          retval = null;
      });

      return retval;
    }

    #endregion

    #region ShowPopupWindow

    /// <summary>
    /// Simplifies usage of <see cref="PopupWindowManager.CreatePopupWindow"/> method.
    /// </summary>
    /// <param name="this">Current <see cref="PopupWindowManager"/> instance.</param>
    /// <param name="lifetime">Calling lifetime.</param>
    /// <param name="form">Window form to show.</param>
    /// <param name="contextsource">Source object to create window's context.</param>
    /// <param name="hideflags">See <see cref="PopupWindowManager.CreatePopupWindow"/> method.</param>
    /// <param name="hidemethod">Form hide method. Default is <see cref="FormHideMethod.Closing"/></param>
    /// <returns>
    /// The created and shown <see cref="IPopupWindow"/> is sucess or <c>null</c> if failed (mutexed).
    /// </returns>
    [CanBeNull]
    public static IPopupWindow ShowPopupWindow([NotNull] this PopupWindowManager @this, [NotNull] Lifetime lifetime,
     [NotNull] System.Windows.Forms.Form form, [NotNull] PopupWindowContextSource contextsource,
     HideFlags hideflags = HideFlags.All, FormHideMethod hidemethod = FormHideMethod.Closing)
    {
      // The context source is not null-checked here; its Create method group is evaluated before
      // the overload above runs its own checks.
      return @this.ShowPopupWindow(lifetime, form, contextsource.Create, hideflags, hidemethod);
    }

    #endregion

    #endregion
  }
}
