using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A provider's page of the commit dialog: its data is loaded (LoadRequiredData, on a worker), then the page is set up
  /// from it (Initialize), shown and hidden as a tab; it writes what the user chose into the commit parameters
  /// (SaveParameters) and asks the dialog to update it when that may have changed (WantUpdate).
  /// </summary>
  public interface ICommitCustomUiWithUpdate
  {
    void LoadRequiredData([NotNull] IParametersWriteBag dataContext, [NotNull] IProgressIndicator pi);

    void Initialize([NotNull] IParametersReadBag dataContext);

    void OnShown();

    void OnHidden();

    [NotNull]
    string TabCaption { get; }

    void SaveParameters([NotNull] IParametersBag context);

    /// <summary>
    /// Shows the commit parameters as they are now.
    /// </summary>
    void UpdateUI([NotNull] IParametersBag context);

    event EventHandler WantUpdate;
  }
}
