/*
 * Marks a class as a part bound to one project file type given as a Type, at most once per class.
 * ProjectFileTypeServices uses it to split components by file type.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Parts;

namespace JetBrains.ProjectModel
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  [MeansImplicitUse]
  public class ProjectFileTypeAttribute : PartAttribute
  {
    public Type Type { get; private set; }

    public ProjectFileTypeAttribute(Type type)
    {
      Type = type;
    }
  }
}
