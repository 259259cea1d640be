/*
 * Keeps at most one window alive per instance. Show either brings the existing window forward or
 * builds a new one, under a new lifetime from a SequentialLifetimes sequence. Closing the window
 * ends that lifetime, which clears the stored reference so the next Show builds a fresh window.
 * Ending the outer lifetime does the same teardown.
 */
using JetBrains.Annotations;
using System;
using System.Windows;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.Util.Special;

namespace JetBrains.UI.Extensions
{
  public class CreateOrReuseWindow
  {
    [CanBeNull]
    private readonly IWin32Window myOwnerWindow;
    [NotNull]
    private readonly Action<Lifetime, Window> myFCreateNew;
    [NotNull]
    private readonly SequentialLifetimes mySequence;

    [CanBeNull]
    private Window myWindow;

    public CreateOrReuseWindow([NotNull] Lifetime lifetime, [CanBeNull] IWin32Window owner, [NotNull] Action<Lifetime, Window> FCreateNew)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FCreateNew == null) throw new ArgumentNullException("FCreateNew");

      myOwnerWindow = owner;
      myFCreateNew = FCreateNew;
      mySequence = new SequentialLifetimes(lifetime);
    }

    public void Show()
    {
      if (myWindow != null)
      {
        myWindow.Show();
        myWindow.Focus();
      }
      else
      {
        mySequence.DefineNext((definition, sequenceLifetime) =>
        {
          Window window = null;

          sequenceLifetime.AddBracket(
            () =>
            {
              myWindow = window = new Window();
              // A user-closed window ends its own lifetime, which runs the close action below and
              // resets the stored reference.
              window.Closed += (_, _2) => definition.Terminate();
            },
            () =>
            {
              // This runs when the window's lifetime ends, whether the user closed the window or
              // the outer lifetime ended.
              myWindow.WithNotNull(w=>w.Close());
              myWindow = null;
            });

          if (myOwnerWindow != null)
            window.SourceInitialized += (_, _2) => new System.Windows.Interop.WindowInteropHelper(window).Owner = myOwnerWindow.Handle;

          // The caller fills the window under the window's lifetime before it is shown, so content
          // is in place at the first display.
          myFCreateNew(sequenceLifetime, window);
          myWindow.Show();
        });
      }
    }
  }
}
