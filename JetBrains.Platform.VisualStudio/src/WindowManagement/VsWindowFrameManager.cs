/*
 * Wraps a Visual Studio IVsWindowFrame in a platform WindowFrame and must be called on the
 * dispatcher thread. The wrapper stores the VS frame in its bag. It mirrors whether the VS frame
 * is on screen into IsVisibleOnScreen through the reentrancy guard. It answers
 * SwitchToFrameRequested by showing the VS frame.
 */
namespace JetBrains.VsIntegration.WindowManagement
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DataFlow;
  using JetBrains.UI.WindowManagement;
  using JetBrains.VsIntegration.Interop.Events;
  using JetBrains.VsIntegration.Interop.Shim.Shell;

  [ShellComponent]
  public class VsWindowFrameManager
  {
    [NotNull]
    public static readonly PropertyId<IVsWindowFrame> VsWindowFrameKey = new PropertyId<IVsWindowFrame>("VsWindowFrame");

    private readonly IShellLocks myLocks;

    public VsWindowFrameManager(IShellLocks locks)
    {
      myLocks = locks;
    }

    [NotNull]
    public WindowFrame CreateFromVsWindowFrame(IVsWindowFrame vsWindowFrame)
    {
      myLocks.Dispatcher.AssertAccess();
      vsWindowFrame.AssertNotNull();

      var frame = new WindowFrame();

      // Every subscription below lives on this lifetime, which the frame's Disposables own.
      frame.Disposables.Add(Lifetimes.CreateAtomic(lifetime =>
        {
          frame.Bag.Set(VsWindowFrameKey, vsWindowFrame);

          var IsDisposedUnguarded = new Property<bool>("IsDisposedUnguarded");

          var isOnScreenUnguarded = new Property<bool>(
            "VsWindowFrame::IsVisibleRaw.Unguarded");

          Action doSync = () =>
            isOnScreenUnguarded.Value = vsWindowFrame.IsOnScreen();

          IVsWindowFrameNotify vsWindowFrameNotify = vsWindowFrame.Advise(lifetime);
          vsWindowFrameNotify.OnShow.Advise(lifetime, (Action)doSync);

          // Reads the current on-screen state once so the property starts from the frame's present
          // state rather than waiting for an OnShow notice.
          doSync();

          isOnScreenUnguarded.FlowIntoGuarded_NoReplay(
            lifetime, frame.IsVisibleOnScreen, myLocks.ReentrancyGuard);

          frame.SwitchToFrameRequested.Advise(lifetime, () =>
            {
              if (!IsDisposedUnguarded.Value)
                vsWindowFrame.Show();
            });
        }));
      return frame;
    }
  }
}
