/*
 * Adds typed Execute and CanExecute methods on top of the untyped WPF ICommand, with T
 * contravariant.
 */
using System.Windows.Input;

namespace JetBrains.UI.Extensions.Commands
{
  public interface ICommand<in T> : ICommand
  {
    void Execute(T param);
    bool CanExecute(T param);
  }
}
