using System.Collections.Generic;
using System.Windows.Input;
using JetBrains.UI.Extensions.Commands;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// A command of a value-type parameter as a WPF control sees it: a control bound without a CommandParameter passes null.
  /// </summary>
  public class DelegateCommandTests
  {
    [Fact]
    public void ControlWithoutParameterFindsAValueTypeCommandDisabledAndRunsNothing()
    {
      var runs = new List<int>();
      ICommand command = new DelegateCommand<int>(runs.Add);

      Assert.False(command.CanExecute(null));
      command.Execute(null);
      Assert.Empty(runs);

      Assert.True(command.CanExecute(4));
      command.Execute(4);
      Assert.Equal(new[] { 4 }, runs);
    }
  }
}
