/*
 * Base for Visual Studio tool window panes that expose hosted UI as a property and carry their
 * frame; the base pane gets a null service provider.
 */
namespace JetBrains.VsIntegration.WindowManagement
{
  using JetBrains.DataFlow;
  using JetBrains.UI.CrossFramework;
  using Microsoft.VisualStudio.OLE.Interop;
  using Microsoft.VisualStudio.Shell;

  using JetBrains.VsIntegration.ToolWindowManagement;

  internal abstract class ToolWindowPaneBase : ToolWindowPane
  {
    public VsToolWindowFrame WindowFrame;
    public abstract IProperty<EitherControl> HostedControl { get; }

    protected ToolWindowPaneBase() : base(null)
    { }
  }
}
