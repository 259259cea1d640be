using System.Windows.Input;

namespace JetBrains.UI.Extensions.Commands
{
  public abstract class Command<T> : CommandMixin, ICommand<T>, ICommand
  {
    public abstract void Execute(T parameter);
    public abstract bool CanExecute(T parameter);

    void ICommand.Execute(object parameter)
    {
      // Casting a null parameter fails when T is a non-nullable value type, and a parameter of
      // another type throws InvalidCastException.
      Execute((T) parameter);
    }

    bool ICommand.CanExecute(object parameter)
    {
      return CanExecute((T) parameter);
    }
  }
}
