/*
 * Action handler that runs one TextControlActions method on the text control taken from the data
 * context. Update and Execute handle only a TextControlImpl, and refuse editing actions when that
 * control is a viewer. Execute then passes control to the next handler, while Update reports the
 * action as unavailable. Execution goes through DoCommand, which opens a named command for editing
 * actions before calling the virtual Invoke.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.TextControl.DataContext;
using JetBrains.TextControl.Impl;
using JetBrains.ActionManagement;
using JetBrains.Util;

namespace JetBrains.TextControl.Actions.Adapters
{
  internal class TextControlActionHandler : IActionHandler
  {
    protected readonly MethodInfo myMethod;
    private readonly bool myIsEditing;
    private readonly string myName;
    private readonly ICommandProcessor myCommandProcessor;

    public TextControlActionHandler(MethodInfo method, [NotNull] string name, bool isEditing, ICommandProcessor commandProcessor)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentException("Command name shouldn't be null or empty", "name");

      myMethod = method;
      myIsEditing = isEditing;
      myName = name;
      myCommandProcessor = commandProcessor;
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      ITextControl textControl = context.GetData(DataContext.DataConstants.TEXT_CONTROL);
      // For example, on a viewer an editing action is disabled while a caret action stays enabled.
      if (textControl is TextControlImpl)
        return !myIsEditing || !((TextControlImpl) textControl).IsViewer;

      // Any other control type enables the action, and with no control the next handler decides.
      return textControl != null || nextUpdate();
    }

    public virtual void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      ITextControl textControl = context.GetData(DataContext.DataConstants.TEXT_CONTROL);
      if (textControl is TextControlImpl)
      {
        if (!myIsEditing || !((TextControlImpl) textControl).IsViewer)
        {
          DoCommand(textControl);
          return;
        }
      }

      nextExecute();
    }

    protected void DoCommand(ITextControl textControl)
    {
      // The command opened by BeginCommand is tied to this lifetime, so it ends when the delegate
      // returns.
      Lifetimes.Using(lifetime =>
      {
        if (myIsEditing)
          myCommandProcessor.BeginCommand(lifetime, myName);

        Invoke(textControl);
      });
    }

    protected virtual void Invoke(ITextControl textControl)
    {
      // The cast relies on Execute having checked for TextControlImpl, and the action method is
      // called with no arguments.
      myMethod.Invoke(((TextControlImpl) textControl).Actions, EmptyArray<object>.Instance);
    }
  }
}
