/*
 * Base for commands that raises CanExecuteChanged only after asserting access to the dispatcher of
 * the creating thread.
 */
using System;
using JetBrains.Threading;

namespace JetBrains.UI.Extensions.Commands
{
  public abstract class CommandMixin
  {
    /// <summary>
    /// Captured at construction time, so the creating thread owns the command.
    /// </summary>
    private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;

    protected void RaiseCanExecuteChangedOnCorrectThread()
    {
      myDispatcher.AssertAccess();
      var handler = CanExecuteChanged;
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    public event EventHandler CanExecuteChanged;
  }
}
