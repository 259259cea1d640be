/*
 * Suspends WinForms layout on a control, and optionally on its whole subtree, for the lifetime of
 * a using block. Dispose resumes the same list of controls in the same order, then clears it, so a
 * second Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.UI.Controls
{
  public class LayoutSuspender : IDisposable
  {
    private readonly bool _bLayoutOnResume = true;

    private readonly List<Control> _suspended = new List<Control>();

    public LayoutSuspender([NotNull] Control control, bool recursive, bool bLayoutOnResume)
    {
      if (control == null) throw new ArgumentNullException("control");

      _bLayoutOnResume = bLayoutOnResume;
      _suspended.Add(control);
      if (recursive)
      {
        // The list grows while it is scanned, so each added child is visited in turn; this gathers
        // the subtree breadth-first with no recursion.
        for (int i = 0; i < _suspended.Count; ++i)
        {
          foreach (Control suspend in _suspended[i].Controls)
          {
            _suspended.Add(suspend);
          }
        }
      }
      Suspend();
    }

    public LayoutSuspender(Control control)
      : this(control, false, true)
    {
    }

    private void Resume()
    {
      foreach (Control control1 in _suspended)
      {
        // The flag is passed to ResumeLayout, which decides whether pending layout runs right away
        // on resume.
        control1.ResumeLayout(_bLayoutOnResume);
      }
    }

    private void Suspend()
    {
      foreach (Control control1 in _suspended)
      {
        control1.SuspendLayout();
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
      Resume();
      _suspended.Clear();
    }

    #endregion
  }
}
