using System.IO;
using JetBrains.ActionManagement;
using JetBrains.Application.Components;
using JetBrains.Util;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// An element of an Actions.xml that cannot be loaded (here an insert into a group declared nowhere) is logged with
  /// the loader's own message, and the elements after it are loaded.
  /// </summary>
  public class ActionLoaderErrorTests
  {
    [Fact]
    public void AnInsertIntoAMissingGroupIsLoggedAndTheRestLoads()
    {
      var log = new StringWriter();
      string greet;
      using (Logger.AppendListener(new TextWriterLogEventListener(log)))
        greet = TestProduct.InProduct(container =>
        {
          container.GetComponent<JetBrains.ActionManagement.ActionLoader.ActionLoader>();
          var action = container.GetComponent<IActionManager>().GetExecutableAction("UITests.Greet");
          return action == null ? null : action.Presentation.Text;
        });
      Assert.Equal("Greet", greet);
      Assert.Contains("Cannot insert into a group that does not exist.", log.ToString());
    }
  }
}
