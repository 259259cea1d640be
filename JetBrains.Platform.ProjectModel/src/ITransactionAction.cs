/*
 * One transaction step that can be committed or rolled back and names the project files it
 * affects.
 */
using System.Collections.Generic;

namespace JetBrains.ProjectModel {
  public interface ITransactionAction {
    void Commit();
    void Rollback();

    IEnumerable<IProjectFile> AffectedProjectFiles { get; }
  }
}
