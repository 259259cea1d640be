using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// Makes the project properties of one kind; its guid is written to the solution cache so the
  /// same factory reads them back.
  /// </summary>
  public interface IProjectPropertiesFactory
  {
    Guid FactoryGuid { get; }
    [CanBeNull] IProjectProperties Read(BinaryReader reader, ProjectSerializationIndex index);
  }
}
