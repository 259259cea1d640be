/*
 * Writes the tool window manager's state as two-space indented text into a new temporary .txt
 * file, then opens that file with the operating system's associated program.
 */
using System.CodeDom.Compiler;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.UI.ToolWindowManagement
{
  [ActionHandler]
  public class DumpToolWindowStateActionHandler : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Reports the action as available in every context, without consulting nextUpdate.
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var fileName = FileSystemDefinition.CreateTemporaryFile(null, ".txt", "ToolWindows-");
      fileName.WriteTextStream(writer =>
      {
        var tw = new IndentedTextWriter(writer, "  ");
        var instance = PlatformObsoleteStatics.Instance.GetComponent<ToolWindowManager>();
        instance.DumpState(tw);
      });
      System.Diagnostics.Process.Start(fileName.FullPath);
    }
  }
}
