using System;
using System.IO;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties.Common;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// Reads back from the solution cache the project properties of type
  /// <typeparamref name="T"/>, which carry the given factory guid.
  /// </summary>
  public class DefaultProjectPropertiesFactory<T> : IProjectPropertiesFactory where T : ProjectPropertiesBase, new()
  {
    private readonly Guid myFactoryGuid;

    public DefaultProjectPropertiesFactory(Guid factoryGuid)
    {
      myFactoryGuid = factoryGuid;
    }

    public Guid FactoryGuid
    {
      get { return myFactoryGuid; }
    }

    public IProjectProperties Read(BinaryReader reader, ProjectSerializationIndex index)
    {
      var properties = new T();
      properties.ReadProjectProperties(reader, index);
      return properties;
    }
  }
}
