using System;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Interop;

namespace JetBrains.UI.PopupWindowManager
{
  /// <summary>
  /// <para>
  /// Creates and manages popup windows.
  /// </para>
  /// </summary>
  [ShellComponent]
  public class PopupWindowManager
  {
    [NotNull] private readonly IIsApplicationActiveState myIsApplicationActiveState;
    [NotNull] private readonly ICollectionEvents<IPopupWindow> myPopupWindows;

    /// <summary>
    /// Initializes a new instance of the <see cref="PopupWindowManager"/> class.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="lifetime"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="isApplicationActiveState"/> is <see langword="null" />.</para>
    /// </exception>
    public PopupWindowManager(
      [NotNull] Lifetime lifetime, [NotNull] IIsApplicationActiveState isApplicationActiveState)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (isApplicationActiveState == null)
        throw new ArgumentNullException("isApplicationActiveState");

      myIsApplicationActiveState = isApplicationActiveState;

      // Popup windows added with a lifetime are removed automatically when that lifetime ends,
      // raising the remove notification used for mutual exclusion.
      myPopupWindows = new CollectionEvents<IPopupWindow>(lifetime, "PopupWindows");
      myPopupWindows.AddRemove.Advise(lifetime, OnPopupWindowAddRemove);
    }

    /// <value>The popup windows.</value>
    [NotNull]
    public ICollectionEvents<IPopupWindow> PopupWindows
    {
      get { return myPopupWindows; }
    }

    /// <summary>
    /// Creates a popup window.
    /// </summary>
    /// <returns>Initialized popup window. The window is not visible initially.</returns>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="lifetimeDefinition"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="form"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="context"/> is <see langword="null" />.</para>
    /// </exception>
    /// <param name="lifetimeDefinition">The lifetime definition.</param>
    /// <param name="form">The form to embed.</param>
    /// <param name="context">Context of the popup window</param>
    /// <param name="hideflags">Defines window behavior concerning hiding it on various events.</param>
    /// <param name="wantsfocus">
    /// <para>If <see langword="true"/>, the popup window will be focused when Displayed.</para>
    /// </param>
    /// <param name="mutex">
    /// <para>Defines set of popup windows exluding each other.</para>
    /// </param>
    [NotNull]
    public IPopupWindow CreatePopupWindow(
      [NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] Form form, [NotNull] IPopupWindowContext context,
      HideFlags hideflags = HideFlags.All, bool wantsfocus = true, PopupWindowMutex mutex = null)
    {
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (form == null)
        throw new ArgumentNullException("form");
      if (context == null)
        throw new ArgumentNullException("context");
      // A fresh mutex per window means it excludes no other window unless the caller shares one.
      if (mutex == null)
        mutex = new PopupWindowMutex();

      // Windows created here are closed rather than hidden, so they never reshow after application
      // reactivation and each hide disposes them.
      return new PopupFormController(lifetimeDefinition, form, context, hideflags, wantsfocus,
        mutex, myIsApplicationActiveState, null, this) { HideMethod = FormHideMethod.Closing };
    }

    #region Mutual exclusion Section

    private void OnPopupWindowAddRemove(AddRemoveEventArgs<IPopupWindow> args)
    {
      // Every registered window must carry a mutex, because the exclusion logic groups windows by
      // it.
      PopupWindowMutex mutex = args.Value.Mutex;
      if (mutex == null)
        throw new InvalidOperationException(string.Format("The window mutex must not be Null."));

      switch (args.Action)
      {
        case AddRemove.Add:
          mutex.WindowAdded(
            args.Value, myPopupWindows.Where(obj => Equals(mutex, obj.Mutex)), myPopupWindows);
          break;
        case AddRemove.Remove:
          mutex.WindowRemoved(
            args.Value, myPopupWindows.Where(obj => Equals(mutex, obj.Mutex)), myPopupWindows);
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    #endregion
  }
}
