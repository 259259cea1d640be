/*
 * Maps project-properties factory GUIDs to one-byte indices and stores that table in a binary
 * stream. Serialized project data can then refer to a factory by a single byte.
 * CreateProjectSerializationIndex collects the factories from the solution owner and writes the
 * table. ReadProjectSerializationIndex reads a table back and pairs it with the factories
 * currently registered. The layout is an Int32 count, then for each factory its index byte and its
 * 16 GUID bytes, and the reader expects that same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Application;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class ProjectSerializationIndex
  {
    public ISolutionOwner SolutionOwner { get; private set; }
    public Dictionary<Guid, IProjectPropertiesFactory> FactoryByGuid { get; private set; }
    public BidirectionalMap<Guid, byte> IndexByGuid { get; private set; }

    public static ProjectSerializationIndex CreateProjectSerializationIndex(ISolutionOwner owner, BinaryWriter writer)
    {
      var factories = GetProjectPropertiesFactories(owner);
      var index = new ProjectSerializationIndex(owner);
      index.Write(writer, factories);
      return index;
    }

    /// <summary>
    /// Factories are keyed by FactoryGuid. When two factories share a GUID the clash is logged and
    /// the first one seen is kept.
    /// </summary>
    private static Dictionary<Guid, IProjectPropertiesFactory> GetProjectPropertiesFactories(ISolutionOwner owner)
    {
      var allFactories = owner.ProjectPropertiesFactory.GetAllFactories();
      var factories = new Dictionary<Guid, IProjectPropertiesFactory>();
      foreach (var item in allFactories)
      {
        IProjectPropertiesFactory existingFactory;
        if (factories.TryGetValue(item.FactoryGuid, out existingFactory))
          Logger.Fail(string.Format("Factries '{1}' and {2} share the same guid '{0}'", item.FactoryGuid, item.GetType().Name, existingFactory.GetType().Name));
        else
          factories.Add(item.FactoryGuid, item);
      }

      return factories;
    }

    private ProjectSerializationIndex(ISolutionOwner solutionOwner)
    {
      SolutionOwner = solutionOwner;
    }

    private ProjectSerializationIndex(Dictionary<Guid, IProjectPropertiesFactory> factoryByGuid, BidirectionalMap<Guid, byte> indexByGuid, ISolutionOwner solutionOwner)
      : this(solutionOwner)
    {
      FactoryByGuid = factoryByGuid;
      IndexByGuid = indexByGuid;
    }

    /// <summary>
    /// The count is written before the entries, and the reader uses it to know how many to read.
    /// Indices start at 0 and follow the dictionary's enumeration order, and this instance keeps
    /// the same map it writes.
    /// </summary>
    private void Write(BinaryWriter writer, Dictionary<Guid, IProjectPropertiesFactory> factories)
    {    
      int count = factories.Count;
      writer.Write(count);

      FactoryByGuid = factories;
      IndexByGuid = new BidirectionalMap<Guid, byte>();
      
      byte index = 0;
      foreach (var kv in factories)
      {
        var guid = kv.Key;
        IndexByGuid.Add(guid, index);
        writer.Write(index);
        writer.Write(guid.ToByteArray());
        index++;
      }
    }
    
    /// <summary>
    /// The factory table comes from the current owner, while the GUID-to-index map comes from the
    /// stream. A GUID read here therefore need not have a matching entry in FactoryByGuid.
    /// </summary>
    public static ProjectSerializationIndex ReadProjectSerializationIndex(ISolutionOwner solutionOwner, BinaryReader reader)
    {
      var factories = GetProjectPropertiesFactories(solutionOwner);

      int count = reader.ReadInt32();
      var indexByGuid = new BidirectionalMap<Guid, byte>();

      for (int i = 0; i < count; i++)
      {
        byte index = reader.ReadByte();
        var guidBytes = new byte[16];
        // These 16 bytes were produced by Guid.ToByteArray, so new Guid(byte[]) restores the same
        // value.
        reader.Read(guidBytes, 0, 16);
        var guid = new Guid(guidBytes);
        indexByGuid.Add(guid, index);
      }

      return new ProjectSerializationIndex(factories, indexByGuid, solutionOwner);
    }
    
  }
}
