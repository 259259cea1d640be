/*
 * Builds the import/export wizard's models on one shared lifetime and chains them together. The
 * read-source model feeds the filter model, and the filter plus the write-source model feed the
 * target writer.
 */
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.src.Settings.ImportExport.Model
{
  public class ImportExportWizardModel
  {
    public readonly SettingsSourceModel ReadFrom;
    public readonly SettingsSourceModel WriteTo;
    public readonly SourceDataFilterModel SourceDataFilter;
    public readonly WriteToTargetModel WriteToTarget;
   
    public ImportExportWizardModel(
      Lifetime lifetime,
      ISettingsStore store,
      WebProxySettingsReader webProxySettingsReader,
      IThreading threading)
    {
      WriteTo = new SettingsSourceModel(lifetime, store, webProxySettingsReader);
      ReadFrom = new SettingsSourceModel(lifetime, store, webProxySettingsReader);
      // Constructor order matters because each model receives fields assigned before it. ReadFrom
      // must exist before SourceDataFilter, and both SourceDataFilter and WriteTo must exist
      // before WriteToTarget.
      SourceDataFilter = new SourceDataFilterModel(lifetime, ReadFrom, threading);  // use source to filter
      WriteToTarget = new WriteToTargetModel(lifetime, SourceDataFilter, WriteTo, threading);  //  target built using source structure
    }
  }
}
