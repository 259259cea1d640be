using System;
using System.IO;
using System.Xml;

namespace JetBrains.ProjectModel.Caches
{
  /// <summary>
  /// Data built from a project file's XML and cached per project (see
  /// <see cref="ProjectFileDataCache"/>); the version guards the stored form.
  /// </summary>
  public interface IProjectFileDataCache
  {
    int Version { get; }
    object Read(BinaryReader reader);
    void Write(BinaryWriter writer, object data);
    bool CanHandle(IProjectFile projectFile);
    object BuildData(XmlDocument document);
    /// <summary>An action to run after the data of the file changed, or null.</summary>
    Action OnDataChanged(IProjectFile projectFile, object oldData, object newData);
  }
}
