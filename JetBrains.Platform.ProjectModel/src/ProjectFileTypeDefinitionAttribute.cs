/*
 * Marks a class as the definition of a project file type, identified by its type name string. It
 * can also carry an edition name and an internal flag.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class)]
  [MeansImplicitUse]
  public class ProjectFileTypeDefinitionAttribute : PartAttribute
  {
    public ProjectFileTypeDefinitionAttribute(string type)
    {
      Type = type;
    }

    public string Edition { get; set; }
    public string Type { get; set; }
    public bool Internal { get; set; }
  }
}
