/*
 * Handles the TypeSpace action by emulating a typed space in the text control taken from the data
 * context. If the context has no text control, nothing happens.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.TextControl;
using JetBrains.TextControl.DataContext;
using DataConstants = JetBrains.TextControl.DataContext.DataConstants;

namespace JetBrains.VsIntegration.TextControl
{
  [ActionHandler("TypeSpace")]
  public class TypeSpaceAction : IActionHandler
  {
    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var textControl = context.GetData<ITextControl>(DataConstants.TEXT_CONTROL);
      if (textControl!=null)
        textControl.EmulateTyping(' ');
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Always reports the action as available, even without a text control, and never calls
      // nextUpdate.
      return true;
    }
  }
}
