using JetBrains.Annotations;

namespace JetBrains.SyneLio.Utils.Persistence
{
  /// <summary>
  /// Keeps one stored object for each persistable type, where the type's PersistGlobal (for all solutions) or
  /// PersistPerSolution (for the open solution) attribute says.
  /// </summary>
  public interface IPersistenceManager
  {
    /// <summary>
    /// The stored object of T's type; the given default when none is stored or it cannot be read.
    /// </summary>
    [NotNull]
    T LoadSingle<T>([NotNull] T defaultValue) where T : class, IPersistable;

    /// <summary>
    /// Stores the object in place of the one stored for its type.
    /// </summary>
    void Store([NotNull] IPersistable persistable);
  }
}
