using System.Windows.Input;

namespace JetBrains.UI.Extensions.Commands
{
  public abstract class Command<T> : CommandMixin, ICommand<T>, ICommand
  {
    public abstract void Execute(T parameter);
    public abstract bool CanExecute(T parameter);

    void ICommand.Execute(object parameter)
    {
      // A null parameter is ignored when T is a non-nullable value type, and a parameter of
      // another type throws InvalidCastException.
      if (parameter == null && default(T) != null)
        return;
      Execute((T) parameter);
    }

    bool ICommand.CanExecute(object parameter)
    {
      if (parameter == null && default(T) != null)
        return false;
      return CanExecute((T) parameter);
    }
  }
}
