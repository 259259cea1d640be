/*
 * Writes a parts catalogue to a binary stream in three stages: a version number, a run of tagged
 * definition entries, and finally a catalogue entry with the assembly and part indices followed by
 * an end marker. Assemblies, types and attributes are numbered in the order they are written,
 * separately for each kind. Later entries refer to them by these numbers, so every definition is
 * written before anything that points to it. SerializePartsCatalogue drives the walk, and
 * DefineAssembly, DefineType and DefineAttribute each define their dependencies before writing
 * their own entry. The instance dictionaries remember each index, so a second reference to an item
 * only looks it up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Metadata;
using JetBrains.Util;

namespace JetBrains.Application.Parts.SerializedCatalogue
{
  /// <summary>
  /// Writes a catalogue in the form SerializedCatalogueReader reads: the version, then tagged
  /// entries where every assembly, type and attribute is written once, before anything that refers
  /// to it by index, then the catalogue section and the end marker.
  /// </summary>
  public class SerializedCatalogueWriter
  {
    private readonly BinaryWriter myWriter;
    /// <summary>
    /// Each index is the dictionary's Count at the moment the entry is recorded, so indices run 0,
    /// 1, 2 in write order.
    /// </summary>
    private readonly Dictionary<PartCatalogueAssembly, int> myAssemblies = new Dictionary<PartCatalogueAssembly, int>();
    private readonly Dictionary<PartCatalogueType, int> myTypes = new Dictionary<PartCatalogueType, int>();
    /// <summary>
    /// Attributes are keyed by reference identity, so two distinct attribute objects with equal
    /// contents are written as two separate entries.
    /// </summary>
    private readonly Dictionary<PartCatalogueAttribute, int> myAttributes = new Dictionary<PartCatalogueAttribute, int>(new ReferenceEqualityComparer());
    /// <summary>
    /// Holds the types whose dependencies are still being defined; a type that is reached again
    /// while it is in this set forms a cycle.
    /// </summary>
    private readonly HashSet<PartCatalogueType> myTypesInProgress = new HashSet<PartCatalogueType>();

    public SerializedCatalogueWriter([NotNull] BinaryWriter writer)
    {
      if (writer == null) throw new ArgumentNullException("writer");
      myWriter = writer;
    }

    public void SerializePartsCatalogue([NotNull] IPartsCatalogue catalogue)
    {
      if (catalogue == null) throw new ArgumentNullException("catalogue");
      myWriter.Write(SerializedCatalogueConstants.VERSION);

      // Assemblies are defined before parts. Defining a part can still write further assembly,
      // type and attribute entries ahead of the part's own entry.
      var assemblies = new List<int>();
      foreach (PartCatalogueAssembly assembly in catalogue.GetAssemblies())
        assemblies.Add(DefineAssembly(assembly));
      var parts = new List<int>();
      foreach (PartCatalogueType part in catalogue.GetParts())
        parts.Add(DefineType(part));

      // The catalogue entry comes after every definition, because its indices must refer back to
      // entries that already exist.
      WriteKind(SerializedCatalogueEntryKind.CATALOGUE);
      WriteIndices(assemblies);
      WriteIndices(parts);
      WriteKind(SerializedCatalogueEntryKind.END_OF_FILE);
    }

    private void WriteKind(SerializedCatalogueEntryKind kind)
    {
      myWriter.Write((byte) kind);
    }

    private void WriteIndices(ICollection<int> indices)
    {
      // Writes the count first and then each index, all compressed; for example, the list [3, 0]
      // is written as 2, 3, 0.
      myWriter.WriteCompressedUInt32((uint) indices.Count);
      foreach (int index in indices)
        myWriter.WriteCompressedUInt32((uint) index);
    }

    private int DefineAssembly(PartCatalogueAssembly assembly)
    {
      int index;
      if (myAssemblies.TryGetValue(assembly, out index))
        return index;
      WriteKind(SerializedCatalogueEntryKind.ASSEMBLY);
      myWriter.Write(assembly.AssemblyName.FullName);
      // A null location is written as an empty string.
      myWriter.Write(assembly.Location == null ? "" : assembly.Location.FullPath);
      // The index is recorded before the attributes are defined. An attribute whose type lives in
      // this same assembly then finds the assembly here instead of defining it again.
      index = myAssemblies.Count;
      myAssemblies.Add(assembly, index);

      var attributes = new List<int>();
      foreach (PartCatalogueAttribute attribute in assembly.GetAttributes())
        attributes.Add(DefineAttribute(attribute));
      // An assembly with no attributes gets no attributes entry at all.
      if (attributes.Count > 0)
      {
        WriteKind(SerializedCatalogueEntryKind.ASSEMBLY_ATTRIBUTES);
        myWriter.WriteCompressedUInt32((uint) index);
        WriteIndices(attributes);
      }
      return index;
    }

    private int DefineType(PartCatalogueType type)
    {
      int index;
      if (myTypes.TryGetValue(type, out index))
        return index;
      // The form has entries refer only backwards, so a type reached again through its own base
      // types or attribute values cannot be written.
      if (!myTypesInProgress.Add(type))
        throw new NotSupportedException("The catalogue type " + type + " refers to itself.");
      // The assembly, the base types and the attributes are all written before the type's own
      // entry, which refers to them by index.
      int assembly = DefineAssembly(type.Assembly);
      var baseTypes = new List<int>();
      foreach (PartCatalogueType baseType in type.BaseTypes)
        baseTypes.Add(DefineType(baseType));
      var attributes = new List<int>();
      foreach (PartCatalogueAttribute attribute in type.GetAttributes())
        attributes.Add(DefineAttribute(attribute));
      // The type is taken out of the in-progress set once its dependencies exist, just before its
      // own entry is written.
      myTypesInProgress.Remove(type);

      WriteKind(SerializedCatalogueEntryKind.TYPE);
      myWriter.Write(type.ShortName);
      myWriter.Write(type.NameQualifier ?? "");
      myWriter.WriteCompressedUInt32((uint) assembly);
      WriteIndices(baseTypes);
      WriteIndices(attributes);
      // Unlike an assembly, a type gets its index only after its entry is written. For example, if
      // type A has base type B and no indices are taken yet, B becomes 0 and A becomes 1.
      index = myTypes.Count;
      myTypes.Add(type, index);
      return index;
    }

    private int DefineAttribute(PartCatalogueAttribute attribute)
    {
      int index;
      if (myAttributes.TryGetValue(attribute, out index))
        return index;
      int type = DefineType(attribute.Type);
      // The properties are collected once, so the written count and both passes over them see the
      // same sequence.
      var properties = new List<PartAttributeProperty>(attribute.GetProperties());
      // The values' types are written before the attribute entry that refers to them.
      foreach (PartAttributeProperty property in properties)
        DefineTypesIn(property.Value);

      WriteKind(SerializedCatalogueEntryKind.ATTRIBUTE);
      myWriter.WriteCompressedUInt32((uint) type);
      myWriter.WriteCompressedUInt32((uint) properties.Count);
      foreach (PartAttributeProperty property in properties)
      {
        myWriter.Write(property.Name);
        // WriteConstant finds type values in myTypes, which the DefineTypesIn pass above has
        // already filled.
        WriteConstant(property.Value);
      }
      index = myAttributes.Count;
      myAttributes.Add(attribute, index);
      return index;
    }

    /// <summary>
    /// Looks through nested object[] arrays for catalogue types and ignores every other kind of
    /// value.
    /// </summary>
    private void DefineTypesIn(object value)
    {
      var type = value as PartCatalogueType;
      if (type != null)
        DefineType(type);
      var array = value as object[];
      if (array != null)
        foreach (object element in array)
          DefineTypesIn(element);
    }

    private void WriteConstant(object value)
    {
      if (value == null)
      {
        myWriter.Write((byte) ElementType.NULL);
        return;
      }
      var type = value as PartCatalogueType;
      if (type != null)
      {
        myWriter.Write((byte) ElementType.OBJECT);
        // The dictionary indexer throws if the type was never defined, so DefineTypesIn must run
        // on this value first.
        myWriter.WriteCompressedUInt32((uint) myTypes[type]);
        return;
      }
      var array = value as object[];
      if (array != null)
      {
        // An array is written as its tag, its length, and then each element with its own tag; for
        // example, {1, "a"} becomes SZARRAY, 2, I4 1, STRING "a".
        myWriter.Write((byte) ElementType.SZARRAY);
        myWriter.WriteCompressedUInt32((uint) array.Length);
        foreach (object element in array)
          WriteConstant(element);
        return;
      }
      // A boxed enum gets the type code of its underlying type, so it is written as that plain
      // integer.
      switch (Type.GetTypeCode(value.GetType()))
      {
        case TypeCode.Boolean:
          myWriter.Write((byte) ElementType.BOOL);
          myWriter.Write((bool) value);
          return;
        case TypeCode.Byte:
          myWriter.Write((byte) ElementType.U1);
          myWriter.Write((byte) value);
          return;
        case TypeCode.SByte:
          myWriter.Write((byte) ElementType.I1);
          myWriter.Write((sbyte) value);
          return;
        case TypeCode.Int16:
          myWriter.Write((byte) ElementType.I2);
          // Int16 and UInt16 values are widened and written compressed, while the 64-bit values
          // below are written at a fixed 8 bytes.
          myWriter.WriteCompressedInt32((short) value);
          return;
        case TypeCode.UInt16:
          myWriter.Write((byte) ElementType.U2);
          myWriter.WriteCompressedUInt32((ushort) value);
          return;
        case TypeCode.Int32:
          myWriter.Write((byte) ElementType.I4);
          myWriter.WriteCompressedInt32((int) value);
          return;
        case TypeCode.UInt32:
          myWriter.Write((byte) ElementType.U4);
          myWriter.WriteCompressedUInt32((uint) value);
          return;
        case TypeCode.Int64:
          myWriter.Write((byte) ElementType.I8);
          myWriter.Write((long) value);
          return;
        case TypeCode.UInt64:
          myWriter.Write((byte) ElementType.U8);
          myWriter.Write((ulong) value);
          return;
        case TypeCode.String:
          myWriter.Write((byte) ElementType.STRING);
          myWriter.Write((string) value);
          return;
        case TypeCode.Char:
          myWriter.Write((byte) ElementType.CHAR);
          myWriter.Write((char) value);
          return;
        case TypeCode.Single:
          myWriter.Write((byte) ElementType.R4);
          myWriter.Write((float) value);
          return;
        case TypeCode.Double:
          myWriter.Write((byte) ElementType.R8);
          myWriter.Write((double) value);
          return;
        default:
          // Any type not listed here, such as decimal or DateTime, stops serialization with this
          // exception.
          throw new NotSupportedException("Not supported constant type in serialization: " + value.GetType());
      }
    }

    /// <summary>
    /// Compares attributes by identity only, for the attribute index dictionary.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<PartCatalogueAttribute>
    {
      public bool Equals(PartCatalogueAttribute x, PartCatalogueAttribute y)
      {
        return ReferenceEquals(x, y);
      }

      public int GetHashCode(PartCatalogueAttribute obj)
      {
        // RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps hashing
        // consistent with ReferenceEquals.
        return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
      }
    }
  }
}
