/*
 * Extension checks on ProjectFileType instances. They compare runtime classes, so a derived file
 * type also counts as its base, while IsExactly rejects derived types. All of them except
 * IsNullOrUnknown throw ArgumentNullException on a null receiver.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  public static class ProjectFileTypeEx
  {
    [ContractAnnotation("null=>true")]
    public static bool IsNullOrUnknown(this ProjectFileType projectFileType)
    {
      // Null is tested first, so Is never receives null here.
      return projectFileType == null || Is<UnknownProjectFileType>(projectFileType);
    }

    /// <summary>
    /// Checks whether <paramref name="fileType"/> equals <paramref name="projectFileType"/> or projectFileType inherited from <paramref name="fileType"/>
    /// </summary>
    /// <param name="projectFileType"></param>
    /// <param name="fileType"></param>
    /// <returns>
    /// Checks whether <paramref name="fileType"/> equals <paramref name="projectFileType"/> or projectFileType inherited from <paramref name="fileType"/>
    /// </returns>
    public static bool IsProjectFileType([NotNull] this ProjectFileType projectFileType, ProjectFileType fileType)
    {
      if (projectFileType == null)
        throw new ArgumentNullException("projectFileType");
      // Apart from reference identity, only fileType's runtime class matters. Example: a
      // RazorCSharpProjectFileType instance checked against a RazorProjectFileType instance gives
      // true, and the reverse gives false.
      return ReferenceEquals(fileType, projectFileType) ||
        projectFileType.GetType().IsSubclassOf(fileType.GetType());
    }

    public static bool IsProjectFileType([NotNull] this ProjectFileType projectFileType, Type fileType)
    {
      if (projectFileType == null)
        throw new ArgumentNullException("projectFileType");
      Type projectFileTypeType = projectFileType.GetType();
      // IsSubclassOf is false for the type itself, so the ReferenceEquals test is what accepts an
      // exact match.
      return ReferenceEquals(projectFileTypeType, fileType) ||
        projectFileTypeType.IsSubclassOf(fileType);
    }

    public static bool Is<T>([NotNull] this ProjectFileType projectFileType) where T : ProjectFileType
    {
      if (projectFileType == null)
        throw new ArgumentNullException("projectFileType");
      // True for T and for any subclass of T.
      return projectFileType is T;
    }

    public static bool IsExactly<T>([NotNull] this ProjectFileType projectFileType) where T : ProjectFileType
    {
      if (projectFileType == null)
        throw new ArgumentNullException("projectFileType");
      // Exact runtime type only. Example: IsExactly<RazorProjectFileType> on a
      // RazorCSharpProjectFileType instance is false.
      return projectFileType.GetType() == typeof(T);
    }
  }
}
