// Stand-in for the coverage product's entry for the add-in (not that product): opens a snapshot file and keeps the file
// name mappers its plug-ins' factories make for it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.dotCover.DocumentServices.Interface;
using JetBrains.Profiler.Snapshot.Interface.Storage;
using JetBrains.Util;

namespace JetBrains.dotCover.SyneLioMediator
{
  /// <summary>
  /// A snapshot here is a text file naming the source files the covered program was built from, one a line, as the
  /// machine that took the snapshot named them.
  /// </summary>
  [ShellComponent]
  public class SyneLioMediator : ISyneLioMediator
  {
    private readonly ICollection<IFileNameMapperFactory> myFactories;
    private IFileNameMapper[] myMappers = new IFileNameMapper[0];

    public SyneLioMediator(Lifetime lifetime, IViewable<IFileNameMapperFactory> factories)
    {
      myFactories = factories.ToLiveEnumerable(lifetime);
    }

    public void OpenSnapshot(string snapshotLocation, IProgressIndicator progress)
    {
      var fileNames = File.ReadAllLines(snapshotLocation).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
      var storage = new SnapshotFile();
      myMappers = myFactories.Select(factory => factory.CreateMapper(storage, fileNames)).OrderByDescending(mapper => mapper.Priority).ToArray();
      Logger.LogMessage("[Coverage product] Snapshot {0} opened: {1} files, {2} file name mappers", snapshotLocation, fileNames.Length, myMappers.Length);
    }

    /// <summary>
    /// The opened snapshot's name of a local file (as for a document opened in the IDE), asked of the mappers by
    /// priority; null when none knows it.
    /// </summary>
    public string GetSnapshotFileName(string localFileName)
    {
      var result = myMappers.Select(mapper => mapper.MapFileName(localFileName)).FirstOrDefault(name => name != null);
      Logger.LogMessage("[Coverage product] Local file {0} is {1} in the snapshot", localFileName, result ?? "not known");
      return result;
    }

    private class SnapshotFile : IStorageDescriptor
    {
    }
  }
}
