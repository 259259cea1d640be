/*
 * The result of one validation rule: a severity, a non-null rich text message, a non-null popup
 * layouter and an optional windowless control, each with its own change event, while Update
 * recomputes them.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls.Validation
{
  public interface IValidator
  {
    ValidatorSeverity Severity { get; }

    [NotNull]
    RichText Message { get; }
    
    [NotNull]
	  IPopupLayouter Layouter { get; }

    /// <summary>
    /// Marked CanBeNull, so callers must handle a validator that has no control to show.
    /// </summary>
    [CanBeNull]
    IWindowlessControl WindowlessControl { get; }

    void Update();

    event EventHandler<PropertyChangedEventArgs<string, ValidatorSeverity>> SeverityChanged;
    event EventHandler<PropertyChangedEventArgs<string, RichText>> MessageChanged;
    event EventHandler<PropertyChangedEventArgs<string, IPopupLayouter>> LayouterChanged;
    event EventHandler<PropertyChangedEventArgs<string, IWindowlessControl>> WindowlessControlChanged;
  }
}
