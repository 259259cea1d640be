/*
 * Shell component that hands out popup contexts tied to the main window. Its Source wraps Create,
 * and each SingleInstance it creates lives no longer than both this component and the caller's
 * lifetime. A context's layouter centres popups on the main window, which may be absent, and is
 * given the shared message hook manager.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.PopupLayout;
using JetBrains.Util;
using JetBrains.WindowManagement;

namespace JetBrains.UI.PopupWindowManager
{
  [ShellComponent]
  public class MainWindowPopupWindowContext
  {
    readonly Lifetime myLifetime;
    readonly IActionManager myActionManager;
    [CanBeNull]
    readonly IMainWindow myMainWindow;
    readonly WindowsMessageHookManager myWindowsMessageHookManager;
    readonly PopupWindowContextSource mySource;

    /// <summary>
    /// The container may supply no main window, and the action manager may be null. Both are passed
    /// unchanged to every context.
    /// </summary>
    public MainWindowPopupWindowContext([NotNull] Lifetime lifetime,
      [System.Runtime.InteropServices.Optional, CanBeNull] IMainWindow mainWindow,
      [NotNull] WindowsMessageHookManager windowsMessageHookManager,
      [CanBeNull] IActionManager actionManager)
    {
      if (lifetime == null)
        throw new ArgumentNullException ("lifetime");
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException ("windowsMessageHookManager");
      myLifetime = lifetime;
      this.myActionManager = actionManager;
      this.myMainWindow = mainWindow;
      this.myWindowsMessageHookManager = windowsMessageHookManager;
      // Source is built once and uses Create as its factory, so contexts from Source and from
      // Create are set up the same way.
      this.mySource = new PopupWindowContextSource (Create);
    }

    [NotNull]
    public PopupWindowContextSource Source
    {
      get { return this.mySource; }
    }

    [NotNull]
    public IPopupWindowContext Create([NotNull] Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException ("lifetime");
      // The intersection ends when either the component's lifetime or the caller's lifetime ends,
      // so a context cannot outlive this shell component.
      return new MainWindowPopupWindowContext.SingleInstance (Lifetimes.CreateIntersection (myLifetime, lifetime), this.myMainWindow, this.myWindowsMessageHookManager, this.myActionManager);
    }

    public class SingleInstance : PopupWindowContext
    {
      [CanBeNull]
      private readonly IMainWindow myMainWindow;
      private readonly WindowsMessageHookManager myWindowsMessageHookManager;

      public SingleInstance([NotNull]Lifetime lifetime, 
        [CanBeNull]IMainWindow mainWindow, 
        [NotNull]WindowsMessageHookManager windowsMessageHookManager,
        [CanBeNull]IActionManager actionManager = null)
        : base(lifetime, actionManager)
      {
        if (windowsMessageHookManager == null)
          throw new ArgumentNullException("windowsMessageHookManager");
        this.myMainWindow = mainWindow;
        this.myWindowsMessageHookManager = windowsMessageHookManager;
      }

      /// <summary>
      /// The layouter's lifetime is intersected again, this time with the context's myLifetime. A
      /// layouter therefore ends with its context even when the caller passes a longer lifetime.
      /// </summary>
      public override IPopupLayouter CreateLayouter (Lifetime lifetime)
      {
        return MainWindowLayouter.CreateCenteredMiddle (
          Lifetimes.CreateIntersection (this.myLifetime, lifetime), 
          myMainWindow,
          this.myWindowsMessageHookManager);
      }
    }
  }
}
