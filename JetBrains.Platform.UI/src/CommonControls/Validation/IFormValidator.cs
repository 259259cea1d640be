/*
 * Validation state for a Form: observable validator and provider collections, a Severity with a
 * SeverityChanged event, Update to recompute it, and ShowMessage, which returns a severity.
 */
using System.Windows.Forms;
using JetBrains.DataFlow;

namespace JetBrains.CommonControls.Validation
{
  public interface IFormValidator
  {
    Form Form { get; }
    ICollectionEvents<IValidator> Validators { get; }
    ICollectionEvents<IValidatorProvider> ValidatorProviders { get; }
    ValidatorSeverity Severity { get; }

    void Update();
    ValidatorSeverity ShowMessage();
    event System.EventHandler<JetBrains.DataFlow.PropertyChangedEventArgs<string, ValidatorSeverity>> SeverityChanged;
  }
}
