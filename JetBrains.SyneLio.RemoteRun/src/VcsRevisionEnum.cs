/*
 * Picks one of two revisions of an item: the base or the working one.
 */
namespace JetBrains.SyneLio.RemoteRun
{
  public enum VcsRevisionEnum
  {
    BaseRevision,
    WorkingRevision
  }
}
