/*
 * Handler for the ".Selection" variant of a caret action. It invokes the same TextControlActions
 * method with the control's ShiftMode set for the duration of the call.
 */
using System.Reflection;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.DataContext;
using JetBrains.TextControl.DataContext;
using JetBrains.TextControl.Impl;
using JetBrains.ActionManagement;
using JetBrains.Util;

namespace JetBrains.TextControl.Actions.Adapters
{
  internal sealed class TextControlShiftActionHandler : TextControlActionHandler
  {
    public TextControlShiftActionHandler(MethodInfo method, string name, bool isEditing, ICommandProcessor commandProcessor)
      : base(method, name, isEditing, commandProcessor)
    {
    }

    /// <summary>
    /// Update is inherited, so the base viewer rule still decides availability even though Execute
    /// skips it.
    /// </summary>
    public override void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      ITextControl textControl = context.GetData(DataContext.DataConstants.TEXT_CONTROL);
      // Unlike the base handler, this ignores viewer mode; it runs only for TextControlImpl,
      // which Invoke casts to.
      if (textControl is TextControlImpl)
      {
        DoCommand(textControl);

        return;
      }

      nextExecute();
    }

    protected override void Invoke(ITextControl textControl)
    {
      TextControlImpl textControlEx = (TextControlImpl) textControl;
      textControlEx.Actions.ShiftMode = true;
      myMethod.Invoke(textControlEx.Actions, EmptyArray<object>.Instance);
      // Clearing ShiftMode afterwards makes later actions on the same control run in normal mode.
      textControlEx.Actions.ShiftMode = false;
    }
  }
}
