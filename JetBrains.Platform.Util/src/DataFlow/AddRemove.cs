/*
 * Chooses which change a Modify call makes to an observable collection.
 */
namespace JetBrains.DataFlow
{
  public enum AddRemove
  {
    Add,
    Remove
  }
}
