/*
 * A change provider that can also save a given project file.
 */
using JetBrains.Application;

namespace JetBrains.ProjectModel {
  public interface IInMemoryFileChangeTracker : IChangeProvider {
    void SaveFile(IProjectFile file);
  }
}
