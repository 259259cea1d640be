/*
 * Registers in-memory file trackers for a lifetime, saves all files, and offers a before-save
 * event.
 */
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel {
  public interface IInMemoryChangeManager {
    void RegisterInMemoryTracker(Lifetime lifetime, IInMemoryFileChangeTracker inMemoryFileChangeTracker);

    void SaveAll();

    event BeforeFilesSavedEventHandler BeforeFilesSaved;
  }
}
