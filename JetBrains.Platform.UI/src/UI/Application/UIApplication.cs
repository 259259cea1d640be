/*
 * Exposes application-wide UI services that work with or without optional components.
 * IsApplicationActive and Idle come from the optional state and idle components when they are
 * present; otherwise they fall back to a read-only property fixed at true and a signal that is
 * never fired here. Opening a URI is delegated to OpensUri.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.UI.Application.Progress;
using JetBrains.Application;

namespace JetBrains.UI.Application
{
  /// <summary>
  /// Application methods that are likely to be used in UI model or any out-of-UI domain
  /// </summary>
  [ShellComponent]
  public class UIApplication
  {
    [NotNull] private readonly OpensUri myOpensUri;
    [CanBeNull] public readonly IMainWindow MainWindow;
    [NotNull] public readonly IProperty<bool> IsApplicationActive;
    [NotNull] public readonly ISimpleSignal Idle;

    /// <summary>
    /// Token used to lock the fallback IsApplicationActive property, so no other code can change
    /// its value.
    /// </summary>
    private static readonly ReadonlyToken myReadonlyToken = new ReadonlyToken("UIApplicationState");

    public UIApplication(Lifetime lifetime,
      [Optional] IIsApplicationActiveState isApplicationActiveState,
      [Optional] ApplicationIdleEvent applicationIdleEvent,
      [NotNull] OpensUri opensUri,
      [Optional, CanBeNull] IMainWindow mainwin)
    {
      if (opensUri == null) throw new ArgumentNullException("opensUri");

      myOpensUri = opensUri;
      MainWindow = mainwin;
      // Without an activity source, the application is treated as always active.
      IsApplicationActive = isApplicationActiveState != null
        ? isApplicationActiveState.IsApplicationActive
        : new Property<bool>(lifetime, "IsApplicationActive(AlwaysTrue)", true).EnsureReadonly(myReadonlyToken);
      // Without an idle source, subscribers to Idle are never notified.
      Idle = applicationIdleEvent != null
        ? applicationIdleEvent.Idle
        : new SimpleSignal(lifetime, "ApplicationOnIdle(NeverFires)").EnsureThisThread(lifetime);
    }

    public void OpenUri([NotNull] Uri uri)
    {
      myOpensUri.OpenUri(uri);
    }

    /// <summary>
    /// The string must be an absolute URI; the Uri constructor throws for relative or malformed
    /// text such as "docs/page".
    /// </summary>
    public void OpenUri([NotNull] String uri)
    {
      if (uri == null) throw new ArgumentNullException("uri");
      myOpensUri.OpenUri(new Uri(uri, UriKind.Absolute));
    }
  }
}
