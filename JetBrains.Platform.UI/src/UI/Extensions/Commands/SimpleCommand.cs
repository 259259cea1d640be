/*
 * Commands backed by a delegate and a settable enabled flag. Setting CanExecute raises
 * CanExecuteChanged only when the value actually changes, and it must happen on the creating
 * thread because it goes through CommandMixin. The untyped command throws when executed while
 * disabled. The generic one runs its action whatever the flag says.
 */
using System;
using System.Windows.Input;
using JetBrains.Util;

namespace JetBrains.UI.Extensions.Commands
{
  public class SimpleCommand : CommandMixin, ICommand
  {
    private readonly Action myExecute;
    private bool myCanExecute;

    public SimpleCommand(Action execute, bool canExecute = true)
    {
      myExecute = execute;
      myCanExecute = canExecute;
    }

    void ICommand.Execute(object parameter)
    {
      // WPF normally consults CanExecute first, so this is reached only through a direct call on a
      // disabled command.
      if(!myCanExecute)
        throw new InvalidOperationException("Command cannot execute");
      myExecute();
    }

    bool ICommand.CanExecute(object parameter)
    {
      return CanExecute;
    }

    public bool CanExecute
    {
      // The getter is private, so outside code can only set the flag, and reads go through
      // ICommand.CanExecute.
      private get { return myCanExecute; }
      set
      {
        if(myCanExecute != value)
        {
          myCanExecute = value;
          RaiseCanExecuteChangedOnCorrectThread();
        }
      }
    }
  }

  public class SimpleCommand<T> : CommandMixin, ICommand<T>, ICommand
  {
    private readonly ICommand<T> myThis;
    private readonly Action<T> myAction;
    private bool myCanExecute;
    
    public SimpleCommand(Action<T> action, bool canExecute = true)
    {
      myAction = action;
      myCanExecute = canExecute;
      // Kept so the untyped members can call the explicit ICommand<T> implementations without
      // casting each time.
      myThis = this;
    }

    void ICommand<T>.Execute(T param)
    {
      // Runs even when myCanExecute is false, unlike the untyped SimpleCommand.
      myAction(param);
    }

    bool ICommand<T>.CanExecute(T param)
    {
      return CanExecute;
    }

    void ICommand.Execute(object parameter)
    {
      // A null parameter is ignored when T is a non-nullable value type.
      if (parameter == null && default(T) != null)
        return;
      // The null guard keeps a null parameter from being unboxed into a value type, which would
      // throw.
      myThis.Execute((T) parameter);
    }

    bool ICommand.CanExecute(object parameter)
    {
      // The parameter is cast even though it is never used, so a mismatched type throws
      // InvalidCastException; a null one for a non-nullable value type gives false.
      if (parameter == null && default(T) != null)
        return false;
      return myThis.CanExecute((T) parameter);
    }

    public bool CanExecute
    {
      private get { return myCanExecute; }
      set
      {
        if(myCanExecute != value)
        {
          myCanExecute = value;
          RaiseCanExecuteChangedOnCorrectThread();
        }
      }
    }
  }
}
