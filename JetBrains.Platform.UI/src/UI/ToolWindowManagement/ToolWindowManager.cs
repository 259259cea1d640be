/*
 * Shell component that creates the ToolWindowClasses registry from the descriptor collection and
 * the UI services, then exposes it. LastActiveInstance is passed straight through from the
 * registry, and DumpState wraps the registry's dump under a header with one extra indent level.
 */
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;

namespace JetBrains.UI.ToolWindowManagement
{
  [ShellComponent]
  public class ToolWindowManager
  {
    readonly ToolWindowClasses myClasses;

    public ToolWindowManager(
        Lifetime lifetime, IViewable<ToolWindowDescriptor> descriptors, TopLevelToolWindowFrameFactory topLevelToolWindowFrameFactory,
      IShellLocks threading,
        IActionBarManager actionBarManager, // to support tab context menu
        IThemedIconManager themedIconManager,   // to support tab context menu
        [Optional] TabRenamePrompt tabRenamePrompt,
        IColorThemeManager themeManager, 
        FontsManager fontsManager)
    {
      myClasses = new ToolWindowClasses(lifetime, descriptors, topLevelToolWindowFrameFactory, threading, tabRenamePrompt,
      actionBarManager, themedIconManager, themeManager, fontsManager);
    }

    public ToolWindowClasses Classes
    {
      get
      {
        return myClasses;
      }
    }

    public IProperty<ToolWindowInstance> LastActiveInstance
    {
      get
      {
        // Returns the registry's own property object, so subscribers see every change.
        return myClasses.LastActiveInstance;
      }
    }

    public void DumpState(IndentedTextWriter textWriter)
    {
      textWriter.WriteLine("Tool Window Classes");
      textWriter.Indent++;
      myClasses.DumpState(textWriter);
      textWriter.Indent--;
    }
  }
}
