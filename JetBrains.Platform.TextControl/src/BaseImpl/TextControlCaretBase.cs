/*
 * Supplies the shared caret behaviour for a text control. The caret position lives in a guarded
 * read-only property, and every change to it raises CaretMoved with the old and new positions.
 * MoveTo lets the subclass relocate the caret in MoveToCore and then asks the control's scrolling
 * to bring the position into view.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.TextControl.Coords;
using JetBrains.Util;

namespace JetBrains.TextControl.BaseImpl
{
    public abstract class TextControlCaretBase : ITextControlCaret
    {
        /// <summary>
        /// Token that unlocks writes to the read-only Position property; only code holding it, such
        /// as subclasses, can set the caret.
        /// </summary>
        protected static readonly StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken("TextControlCaretBase");

        private readonly IProperty<ITextControlPos> myPosition;
        private readonly ITextControl myTextControl;

        public TextControlCaretBase([NotNull] ITextControl textControl)
        {
            if (textControl == null) throw new ArgumentNullException("textControl");
            myTextControl = textControl;
            // Starts at the default line and column, converted into a retained position.
            myPosition = PropertyValidatorFluent.EnsureReadonly(new Property<ITextControlPos>(myTextControl.Lifetime, "TextControlCaret.Position",
                myTextControl.Coords.FromTextControlLineColumn(default(TextControlLineColumn)).ToRetainedPos()),
                myReadonly).EnsureGuarded();
            // No acknowledgement, so subscribing does not raise CaretMoved for the initial
            // position; the event fires only on later changes.
            myPosition.Change.Advise_NoAcknowledgement(args => CaretMoved(TextControl, new CaretMovedEventArgs(myTextControl, args.Old, args.New)));
        }

        /// <summary>
        /// Initialized with an empty handler so the raise in the constructor needs no null check.
        /// </summary>
        public event EventHandler<CaretMovedEventArgs> CaretMoved = delegate { };

        protected abstract void MoveToCore([NotNull] ITextControlPos position, bool bAdvancedScrollMode);

        public virtual void MoveTo(ITextControlPos position, CaretVisualPlacement visualplace)
        {
            // Advanced scroll mode is requested for every placement except DontScrollIfVisible.
            MoveToCore(position, visualplace != CaretVisualPlacement.DontScrollIfVisible);

            TextControlScrollType scrolltype;
            switch (visualplace)
            {
                case CaretVisualPlacement.DontScrollIfVisible:
                    scrolltype = TextControlScrollType.DontCare;
                    break;
                case CaretVisualPlacement.Generic:
                case CaretVisualPlacement.DirectionalUp:
                case CaretVisualPlacement.DirectionalDown:
                    scrolltype = TextControlScrollType.Smart;
                    break;
                default:
                    // Reached only after MoveToCore has already moved the caret.
                    throw new ArgumentOutOfRangeException("visualplace");
            }
            myTextControl.Scrolling.ScrollTo(position, scrolltype);
        }

        public IProperty<ITextControlPos> Position
        {
            get { return myPosition; }
        }

        public ITextControlPos PositionValue
        {
            get { return Position.Value; }
        }

        public ITextControl TextControl
        {
            get { return myTextControl; }
        }
    }
}
