/*
 * Ties an escape callback to one text control: it counts as available only when the data context's
 * current text control is that exact instance, and executing it runs the supplied callback.
 */
namespace JetBrains.TextControl.Actions
{
    using System;
    using JetBrains.Application;
    using JetBrains.Application.DataContext;
    using JetBrains.ActionManagement;
    using JetBrains.TextControl.DataContext;

    public class TextControlSpecificEscapeActionHandler : EscapeActionHandlerBase
    {
        private readonly ITextControl myTextControl;
        private readonly Action myEscapeHandler;

        public TextControlSpecificEscapeActionHandler(ITextControl textControl, Action escapeHandler)
            : base(PlatformObsoleteStatics.Instance.Components.ActionManager())
        {
            myTextControl = textControl;
            myEscapeHandler = escapeHandler;
        }

        protected override bool IsAvailable(IDataContext dataContext)
        {
            // The interface-typed == compares references, so a different control showing the same
            // text does not match.
            return myTextControl == dataContext.GetData(TextControl.DataContext.DataConstants.TEXT_CONTROL);
        }

        protected override void Execute(IDataContext dataContext)
        {
            // The callback gets no data context.
            myEscapeHandler();
        }
    }
}
