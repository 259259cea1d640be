/*
 * Builds the import/export wizard as four pages in order: Source, Preview, Target and Result.
 * Entering Preview with Next fires the filter's Recalculate, which begins loading from the chosen
 * source, and entering Result with Next fires WriteNow to write the loaded data to the chosen
 * target. The order matters, because writing fails with an error when the Preview step has not
 * loaded data.
 */
using System.ComponentModel;
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.ReSharper.VSI.Misc;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.src.Settings.ImportExport.Uidata
{
  public class ImportExportWizardUidata : IAutomation, INotifyPropertyChanged
  {
    public readonly WizardUidata Wizard;

    public ImportExportWizardUidata(
      Lifetime lifetime,
      ImportExportWizardModel model,
      IActionBarManager actionBarManager)
    {
      Wizard = new WizardUidata(lifetime);

      var label = "Source";
      var description = "Select the source from which the data is extracted.";
      var uidata = new SourceSelectionUidata(lifetime, model.ReadFrom, false);
      var wizardPage = new WizardPage(label, description, uidata);
      Wizard.Pages.Add(wizardPage);

      /* flowing down to the next level */
      {
        label = "Preview";
        description = "Preview available source data and select which settings are to be taken.";
        var sourceFilterUidata = new SourceDataFilterUidata(lifetime, model.SourceDataFilter,
          actionBarManager);
        var filterPage = new WizardPage(label, description, sourceFilterUidata);
        filterPage.ActivatedWithNext.FlowInto(lifetime, sourceFilterUidata.Recalculate);
        Wizard.Pages.Add(filterPage);
      }

      // The target page edits model.WriteTo, separate from model.ReadFrom used by the source page.
      uidata = new SourceSelectionUidata(lifetime, model.WriteTo, true);
      label = "Target";
      description = "Select the target into which the data should be written.";
      wizardPage = new WizardPage(label, description, uidata);
      Wizard.Pages.Add(wizardPage);

      /* flowing into target write session */
      {
        label = "Result";
        description = "Writes to the target and displays the result.";
        var writeToTargetUidata = new WriteToTargetUidata(lifetime, model.WriteToTarget);
        var targetPage = new WizardPage(label, description, writeToTargetUidata);
        targetPage.ActivatedWithNext.FlowInto(lifetime, writeToTargetUidata.WriteNow);
        Wizard.Pages.Add(targetPage);
      }
    }

    /// <summary>
    /// Empty accessors drop every subscriber, so this event never fires.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }
  }
}
