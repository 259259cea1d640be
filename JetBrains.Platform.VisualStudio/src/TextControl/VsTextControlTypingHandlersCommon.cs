using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.Impl;

namespace JetBrains.VsIntegration.TextControl
{
  // Registers basic handlers in VS environment
  [ShellComponent]
  public class VsTextControlTypingHandlersCommon : TextControlTypingHandlers
  {
    public VsTextControlTypingHandlersCommon(Lifetime lifetime,
      IShellLocks shellLocks,
      ICommandProcessor commandProcessor)
      : base(lifetime, shellLocks, commandProcessor)
    {
      // VS handles all such commands by itself, so we just should delegate them to VS
      AddTypingHandler(lifetime, ctx =>
      {
        // Typing in an IDE editor goes to the IDE's own command handling; other text controls move
        // on to the next handler.
        var vsCtx = ctx.TextControl as VsTextControlCommon;
        if (vsCtx != null)
          vsCtx.CommandFilter.DelegateToVs();
        else
          ctx.CallNext();
      }, int.MaxValue - 1);
    }
  }
}
