using System.Collections.Generic;
using System.IO;

namespace JetBrains.ProjectModel.Model2.References
{
  /// <summary>
  /// The references a module holds, in the order they were added.
  /// </summary>
  public interface IReferencesCollection<T> : IEnumerable<T> where T : class, IModuleToModuleReference
  {
    int Count { get; }
    void AddReference(T reference);
    void RemoveReference(T reference);

    /// <summary>
    /// Writes the references whose kind can be read back (by project guid or by assembly) to the
    /// solution cache; see <see cref="ReferencesCollection{T}.ReadKnownProjectToModuleReferences"/>.
    /// </summary>
    void WriteKnownProjectToModuleReferences(BinaryWriter writer);
  }
}
