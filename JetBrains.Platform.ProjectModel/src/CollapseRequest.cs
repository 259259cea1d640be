/*
 * Pairs a project folder with a flag telling whether that folder itself should be collapsed; both
 * values can be reassigned after construction.
 */
namespace JetBrains.ProjectModel
{
  public class CollapseRequest
  {
    public CollapseRequest(IProjectFolder projectFolder, bool collapseSelf)
    {
      ProjectFolder = projectFolder;
      CollapseSelf = collapseSelf;
    }

    public IProjectFolder ProjectFolder { get; set; }

    public bool CollapseSelf { get; set; }
  }
}
