using System;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Converter from editor guid+extension pair produced by Visual Studio to corresponding project file type entity.
  /// </summary>
  public interface IVsEditorGuidToFileTypeConverter
  {
    /// <summary>
    /// Never returns null; a null extension is allowed, so the editor guid alone must be enough.
    /// </summary>
    [NotNull]
    ProjectFileType GetFileType(Guid editorGuid, [CanBeNull] string extension = null);
  }
}
