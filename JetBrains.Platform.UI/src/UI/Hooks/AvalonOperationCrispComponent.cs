/*
 * Constructing this component runs AvalonOperationCrisp.Execute once for each instance created.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon.Interop;
using JetBrains.Util;

namespace JetBrains.UI.Hooks
{
  // Install Winfows/Avalon targeted fixes
  public class AvalonOperationCrispComponent
  {
    public AvalonOperationCrispComponent()
    {
      AvalonOperationCrisp.Execute();
    }
  }
}
