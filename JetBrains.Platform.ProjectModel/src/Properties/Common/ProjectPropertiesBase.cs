/*
 * Base for project properties. It holds the project type GUIDs, platform id, owning factory GUID
 * and active configuration. Serialization writes GUIDs, platform id and configuration in that
 * order, and reading consumes them in the same order, so the two must stay in step. UpdateFrom
 * accepts another properties object only if it matches on every identity field, and then defers to
 * the build settings' own UpdateFrom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Properties.Common
{
  public abstract class ProjectPropertiesBase : IProjectProperties
  {
    private readonly ICollection<Guid> myProjectTypeGuids;
    private PlatformID myPlatformId;
    private readonly Guid myFactoryGuid;

    protected ProjectPropertiesBase(ICollection<Guid> projectTypeGuids, PlatformID platformId, Guid factoryGuid)
    {
      myFactoryGuid = factoryGuid;
      myProjectTypeGuids = projectTypeGuids;
      myPlatformId = platformId;
    }

    /// <summary>
    /// Leaves the platform id null and uses a growable list, which ReadProjectTypeGuids needs
    /// because it adds to the collection. With the other constructor, reading needs a collection
    /// that accepts Add.
    /// </summary>
    protected ProjectPropertiesBase(Guid factoryGuid)
    {
      myProjectTypeGuids = new List<Guid>();
      myFactoryGuid = factoryGuid;
    }

    public IProjectConfiguration ActiveConfiguration { get; set; }

    public abstract IBuildSettings BuildSettings { get; }

    public IEnumerable<Guid> ProjectTypeGuids
    {
      get { return myProjectTypeGuids; }
    }

    public PlatformID PlatformId
    {
      get { return myPlatformId; }
    }

    public abstract ProjectLanguage DefaultLanguage { get; }

    public Guid OwnerFactoryGuid
    {
      get { return myFactoryGuid; }
    }

    public virtual void WriteProjectProperties(BinaryWriter writer)
    {
      WriteProjectTypeGuids(writer);
      WritePlatformId(writer);
      WriteConfiguration(writer);
    }

    /// <summary>
    /// Must read in exactly the order WriteProjectProperties writes. The index is not used here.
    /// </summary>
    public virtual void ReadProjectProperties(BinaryReader reader, ProjectSerializationIndex index)
    {
      ReadProjectTypeGuids(reader);
      ReadPlatformId(reader);
      ReadConfiguration(reader);
    }

    public abstract ProjectKind ProjectKind { get; }

    /// <summary>
    /// Returns false at the first mismatch in type, factory GUID, platform id, GUID set, or
    /// presence of build settings. The GUID sets ignore order and duplicates. If both objects have
    /// no build settings, the result is true.
    /// </summary>
    public virtual bool UpdateFrom(IProjectProperties properties)
    {
      var propertiesBaseImpl = properties as ProjectPropertiesBase;
      if (propertiesBaseImpl == null)
        return false;
      if (OwnerFactoryGuid != propertiesBaseImpl.OwnerFactoryGuid)
        return false;
      if (PlatformId != propertiesBaseImpl.PlatformId)
        return false;
      var myGuids = new JetHashSet<Guid>(ProjectTypeGuids);
      var theirGuids = new JetHashSet<Guid>(propertiesBaseImpl.ProjectTypeGuids);
      if (!CollectionUtil.CompareSets(myGuids, theirGuids))
        return false;
      var buildSettings1 = BuildSettings;
      var buildSettings2 = properties.BuildSettings;
      if (buildSettings1 == null)
      {
        if (buildSettings2 != null)
          return false;
      }
      else
      {
        if (buildSettings2 == null)
          return false;
        // Only the build settings are updated; the fields of this object are never changed here.
        if (!buildSettings1.UpdateFrom(buildSettings2))
          return false;
      }
      return true;
    }

    protected void WriteConfiguration(BinaryWriter writer)
    {
      if (ActiveConfiguration == null)
      {
        // A presence flag comes before the configuration data so the reader knows whether to
        // expect any.
        writer.Write(false);
      }
      else
      {
        writer.Write(true);
        ActiveConfiguration.WriteConfiguration(writer);
      }
    }

    protected void ReadConfiguration(BinaryReader reader)
    {
      var hasConfiguration = reader.ReadBoolean();
      if (!hasConfiguration)
        return;
      // Subclasses choose the configuration type by overriding CreateConfiguration. If the flag is
      // false, ActiveConfiguration is left as it was.
      IProjectConfiguration projectConfiguration = CreateConfiguration();
      projectConfiguration.ReadConfiguration(reader);
      ActiveConfiguration = projectConfiguration;
    }

    [NotNull]
    protected virtual IProjectConfiguration CreateConfiguration()
    {
      return new OtherProjectConfiguration();
    }

    protected void WriteProjectTypeGuids(BinaryWriter writer)
    {
      // Writes a count followed by 16 bytes per GUID. Example: two GUIDs take 4 + 32 = 36 bytes.
      var guids = ProjectTypeGuids.ToList(); 
      writer.Write(guids.Count);
      foreach (Guid guid in guids)
        writer.Write(guid.ToByteArray());
    }

    protected void WritePlatformId(BinaryWriter writer)
    {
      PlatformId.WritePlatformId(writer);
    }

    /// <summary>
    /// Appends to the existing collection without clearing it first.
    /// </summary>
    protected void ReadProjectTypeGuids(BinaryReader reader)
    {
      int count = reader.ReadInt32();
      for (int i = 0; i < count; i++)
      {
        var guid = new Guid(reader.ReadBytes(16));
        myProjectTypeGuids.Add(guid);
      }
    }

    protected void ReadPlatformId(BinaryReader reader)
    {
      myPlatformId = PlatformID.ReadPlatformId(reader);
    }
  }
}
