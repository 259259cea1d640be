/*
 * Reference property bag with defaults: alias list "global", and CopyLocal, EmbedInteropTypes and
 * AutoReferenced all false.
 */
namespace JetBrains.ProjectModel.Update
{
  public class ProjectReferenceProperties : IProjectReferenceProperties
  {
    public bool CopyLocal { get; set; }
    public bool EmbedInteropTypes { get; set; }
    public string AliasList { get; set; }
    public bool AutoReferenced { get; set; }

    public ProjectReferenceProperties()
    {
      AliasList = "global";
      CopyLocal = false;
      EmbedInteropTypes = false;
      AutoReferenced = false;
    }
  }
}
