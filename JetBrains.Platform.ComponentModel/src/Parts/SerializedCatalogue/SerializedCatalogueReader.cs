/*
 * Reads a binary parts catalogue as a stream of tagged entries until an end marker is reached.
 * Assembly, type and attribute entries are appended to three tables in file order, and later
 * entries refer back to them by compressed index, so any referenced entry must come before the
 * entry that uses it. Full names and property names are interned so that repeated strings share
 * one instance. A catalogue entry builds the result from index lists of assemblies and types, and
 * reading fails if no such entry appears before the end marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Parts.SerializedCatalogue
{
  public class SerializedCatalogueReader
  {
    private readonly BinaryReader myReader;
    private readonly List<PartCatalogueAssembly> myAssemblies = new List<PartCatalogueAssembly>();
    private readonly List<PartCatalogueType> myTypes = new List<PartCatalogueType>();
    private readonly List<PartCatalogueAttribute> myAttributes = new List<PartCatalogueAttribute>();
    private IPartsCatalogue myCatalogue;
    private readonly DataIntern<string> myStrings = new DataIntern<string>();

    public SerializedCatalogueReader(BinaryReader reader)
    {
      myReader = reader;
    }

    [NotNull]
    public IPartsCatalogue ReadCatalogueFile()
    {
      // The header is one raw 32-bit version number; any other value stops reading before a single
      // entry is touched.
      if (!ReadHeader())
        throw new InvalidDataException("Invalid catalogue file header (version mismatch?)");

      for (; ;)
      {
        // Each entry starts with a one-byte kind. A kind with no case below reads no payload, so
        // the byte that follows is taken as the next kind.
        SerializedCatalogueEntryKind kind = (SerializedCatalogueEntryKind)myReader.ReadByte();
        if (kind == SerializedCatalogueEntryKind.END_OF_FILE)
          break;

        switch (kind)
        {
          case SerializedCatalogueEntryKind.ASSEMBLY:
            ReadAssembly();
            break;
          case SerializedCatalogueEntryKind.TYPE:
            ReadTypeInternal();
            break;
          case SerializedCatalogueEntryKind.ATTRIBUTE:
            ReadAttribute();
            break;
          case SerializedCatalogueEntryKind.ASSEMBLY_ATTRIBUTES:
            ReadAssemblyAttributes();
            break;
          case SerializedCatalogueEntryKind.CATALOGUE:
            // If the file holds more than one catalogue entry, the last one replaces the earlier
            // ones.
            ReadCatalogue();
            break;
        }
      }

      if (myCatalogue == null)
        throw new InvalidDataException("No catalogue section in file");

      return myCatalogue;
    }

    /// <summary>
    /// Holds only index lists, so every assembly and type it names must already be in the tables.
    /// </summary>
    private void ReadCatalogue()
    {
      var assemblies = ReadAssemblyList();
      var parts = ReadTypeList();
      myCatalogue = new SerializedCatalogue(assemblies, parts);
    }

    /// <summary>
    /// Assemblies are created without attributes, because attributes point to types and types point
    /// to assemblies; this entry attaches attributes to an assembly that was read earlier.
    /// </summary>
    private void ReadAssemblyAttributes()
    {
      var assembly = ReadAssemblyRef();
      var attributes = ReadAttributeList();
      assembly.AddAttributes(attributes);
    }

    private void ReadAttribute()
    {
      var type = ReadTypeRef();
      var properties = ReadPropertyList();
      myAttributes.Add(new PartCatalogueAttribute(type, properties));
    }

    /// <summary>
    /// Field order: short name, full name, assembly index, base type indexes, then attribute
    /// indexes. A type is added only after its base list is read, so it cannot name itself or a
    /// later type as a base.
    /// </summary>
    private void ReadTypeInternal()
    {
      string name = myReader.ReadString();
      string fullName = myStrings.Intern(myReader.ReadString());
      var assembly = ReadAssemblyRef();
      var baseTypes = ReadTypeList();
      var attributes = ReadAttributeList();
      var type = new PartCatalogueType(name, fullName, assembly, baseTypes);
      type.AddAttributes(attributes);
      myTypes.Add(type);
    }

    public IList<PartCatalogueAssembly> ReadAssemblyList()
    {
      // A count above int.MaxValue turns negative when cast, for example 0x80000000 becomes
      // int.MinValue, and it then falls into the empty-list case just like zero.
      var count = (int)myReader.ReadCompressedUInt32();
      if (count <= 0)
        return EmptyList<PartCatalogueAssembly>.InstanceList;

      var arr = new PartCatalogueAssembly[count];
      for (var i = 0; i < count; i++)
        arr[i] = ReadAssemblyRef();

      return arr;
    }

    public IList<PartCatalogueType> ReadTypeList()
    {
      var count = (int)myReader.ReadCompressedUInt32();
      if (count <= 0)
        return EmptyList<PartCatalogueType>.InstanceList;

      var arr = new PartCatalogueType[count];
      for (var i = 0; i < count; i++)
        arr[i] = ReadTypeRef();

      return arr;
    }

    public IList<PartAttributeProperty> ReadPropertyList()
    {
      var count = (int)myReader.ReadCompressedUInt32();
      if (count <= 0)
        return EmptyList<PartAttributeProperty>.InstanceList;

      var arr = new PartAttributeProperty[count];
      for (var i = 0; i < count; i++)
      {
        var name = myStrings.Intern(myReader.ReadString());
        var value = ReadConstant();
        arr[i] = new PartAttributeProperty(name, value);
      }

      return arr;
    }

    /// <summary>
    /// Each constant is tagged with one metadata element-type byte. 16- and 32-bit integers use
    /// compressed encoding, while 64-bit integers, floats and doubles are read at full width.
    /// </summary>
    private object ReadConstant()
    {
      var elementType = (ElementType)myReader.ReadByte();
      switch (elementType)
      {
        case ElementType.NULL:
          return null;

        case ElementType.OBJECT:
          // An OBJECT tag holds a type index and yields the catalogue type, not a boxed value.
          return ReadTypeRef();

        case ElementType.BOOL:
          return myReader.ReadBoolean();
        case ElementType.U1:
          return myReader.ReadByte();
        case ElementType.I1:
          return myReader.ReadSByte();
        case ElementType.I2:
          return (short)myReader.ReadCompressedInt32();
        case ElementType.U2:
          return (ushort)myReader.ReadCompressedUInt32();
        case ElementType.I4:
          return myReader.ReadCompressedInt32();
        case ElementType.U4:
          return (uint)myReader.ReadCompressedUInt32();
        case ElementType.I8:
          return myReader.ReadInt64();
        case ElementType.U8:
          return myReader.ReadUInt64();

        case ElementType.STRING:
          return myReader.ReadString();

        case ElementType.CHAR:
          return myReader.ReadChar();
        case ElementType.R4:
          return myReader.ReadSingle();
        case ElementType.R8:
          return myReader.ReadDouble();

        case ElementType.SZARRAY:
          // Array elements each carry their own tag, so mixed and nested arrays are read
          // recursively.
          return ReadArrayConstant();

        default:
          // One unknown tag aborts reading of the whole file.
          throw new NotSupportedException("Not supported element type in serialization: " + elementType);
      }
    }

    private object[] ReadArrayConstant()
    {
      var count = (int)myReader.ReadCompressedUInt32();
      if (count <= 0)
        return EmptyArray.GetInstance<object>();

      var retval = new object[count];
      for (var i = 0; i < retval.Length; i++)
        retval[i] = ReadConstant();

      return retval;
    }

    public IList<PartCatalogueAttribute> ReadAttributeList()
    {
      var count = (int)myReader.ReadCompressedUInt32();
      if (count <= 0)
        return EmptyList<PartCatalogueAttribute>.InstanceList;

      var arr = new PartCatalogueAttribute[count];
      for (var i = 0; i < count; i++)
        arr[i] = ReadAttributeRef();

      return arr;
    }

    /// <summary>
    /// Indexes into the table as filled so far; an index at or past its count makes the list throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private PartCatalogueAssembly ReadAssemblyRef()
    {
      var idx = myReader.ReadCompressedUInt32();
      return myAssemblies[(int)idx];
    }

    private PartCatalogueType ReadTypeRef()
    {
      var idx = myReader.ReadCompressedUInt32();
      return myTypes[(int)idx];
    }

    private PartCatalogueAttribute ReadAttributeRef()
    {
      var idx = myReader.ReadCompressedUInt32();
      return myAttributes[(int)idx];
    }

    private void ReadAssembly()
    {
      string name = myReader.ReadString();
      string location = myReader.ReadString();

      // An empty location string is stored as a null path, meaning the assembly has no file
      // location.
      myAssemblies.Add(new PartCatalogueAssembly(new AssemblyNameInfo(name),
        location.Length == 0 ? null : new FileSystemPath(location)));
    }

    private bool ReadHeader()
    {
      return myReader.ReadUInt32() == SerializedCatalogueConstants.VERSION;
    }
  }
}
