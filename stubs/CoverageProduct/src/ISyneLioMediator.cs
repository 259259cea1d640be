// Stand-in for the coverage product's entry for the add-in: only what the add-in's coverage plug-in (051) calls.
using JetBrains.Application.Progress;

namespace JetBrains.dotCover.SyneLioMediator
{
  public interface ISyneLioMediator
  {
    /// <summary>
    /// Opens the coverage snapshot stored in the file at the location; throws when it cannot be read.
    /// </summary>
    void OpenSnapshot(string snapshotLocation, IProgressIndicator progress);
  }
}
