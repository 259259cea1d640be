/*
 * Base shape of every descriptor: only whether the item is hidden.
 */
namespace JetBrains.ProjectModel.Update {
  public interface IProjectItemDescriptor {
    bool IsHidden { get; set; }
  }
}
