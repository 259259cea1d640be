/*
 * The kind of item a VcsChange reports through its ItemType property.
 */
namespace JetBrains.SyneLio.RemoteRun
{
  public enum VcsItemTypeEnum
  {
    BINARY,
    DIRECTORY
  }
}
