using System;

namespace JetBrains.SyneLio.Utils.Persistence
{
  /// <summary>
  /// An object the add-in keeps between its runs: an XML-serializable class whose PersistGlobal or PersistPerSolution
  /// attribute names where it is kept (see IPersistenceManager). Each instance carries its own id, stored with it.
  /// </summary>
  public interface IPersistable
  {
    Guid PersistenceId { get; set; }
  }
}
