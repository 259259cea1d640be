/*
 * Adapts delegates to WPF ICommand in an untyped and a typed form. Both forms treat a missing
 * predicate as always executable. Both catch and log any exception thrown by the delegates instead
 * of letting it reach WPF, and CanExecute reports false when the predicate throws.
 * RaiseCanExecuteChanged goes through CommandMixin, so it has to be called on the thread that
 * created the command.
 */
using System;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.Extensions.Commands
{
  public class DelegateCommand : CommandMixin, ICommand
  {
    private readonly Action<object> myExecute;
    private readonly Predicate<object> myCanExecute;

    public DelegateCommand([NotNull] Action<object> execute, Predicate<object> canExecute = null)
    {
      if(execute == null)
        throw new ArgumentNullException("execute");
        
      myExecute = execute;
      myCanExecute = canExecute;
    }

    public DelegateCommand([NotNull] Action execute, Func<bool> canExecute = null)
    {
      if (execute == null)
        throw new ArgumentNullException("execute");

      // The parameterless delegates are wrapped to ignore the parameter, so this constructor
      // shares one pair of fields with the other.
      myExecute = _ => execute();
      // The cast types the conditional so that a null predicate stays null and still means always
      // executable.
      myCanExecute = canExecute == null ? (Predicate<object>)null : _ => canExecute();
    }
    
    public bool CanExecute(object parameter)
    {
      try
      {
        // With no predicate the short-circuit returns true without calling anything.
        return myCanExecute == null || myCanExecute(parameter);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return false;
      }
    }

    public void Execute(object parameter)
    {
      try
      {
        myExecute(parameter);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    public void RaiseCanExecuteChanged()
    {
      RaiseCanExecuteChangedOnCorrectThread();
    }
  }

  public class DelegateCommand<T> : Command<T>
  {
    private readonly Action<T> myExecute;
    private readonly Predicate<T> myCanExecute;

    /// <summary>
    /// Null parameters and type casts coming from WPF are handled by Command&lt;T&gt; before the
    /// overrides below run.
    /// </summary>
    public DelegateCommand([NotNull] Action<T> execute, Predicate<T> canExecute = null)
    {
      if (execute == null)
        throw new ArgumentNullException("execute");

      myExecute = execute;
      myCanExecute = canExecute;
    }

    public override void Execute(T parameter)
    {
      try
      {
        myExecute(parameter);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    public override bool CanExecute(T parameter)
    {
      try
      {
        return myCanExecute == null || myCanExecute(parameter);
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
        return false;
      }
    }

    public void RaiseCanExecuteChanged()
    {
      RaiseCanExecuteChangedOnCorrectThread();
    }
  }
}
