/*
 * Reads one constant record from a PDB module stream, in a fixed order: a metadata token, two
 * descriptor bytes, an optional typed payload, then a zero-terminated name. The second descriptor
 * byte picks how Value is encoded. Below 0x80, the two bytes form the value themselves. Exactly
 * 0x80 makes the first byte a type code for the payload that follows.
 */
using JetBrains.Metadata.Access;

namespace JetBrains.Metadata.Utils.Pdb.CvStruct
{
  internal struct PdbConstant
  {
    public string Name;
    public MetadataToken Token;
    public object Value;

    public static PdbConstant ReadFromStream(IBinaryReader moduleStream)
    {
      var result = new PdbConstant();
      result.Token = new MetadataToken(moduleStream.ReadUInt32());
      var descr0 = moduleStream.ReadUInt8();
      var descr1 = moduleStream.ReadUInt8();
      // When the second byte is 0, the first byte is the value itself.
      if (descr1 == 0)
      {
        result.Value = descr0;
      }
      else if (descr1 < 0x80)
      {
        // For example, descr0 0x34 and descr1 0x12 give 0x1234 (4660). A descr1 above 0x80 matches
        // no branch and leaves Value null.
        result.Value = (ushort)(descr0 | (descr1 << 8));
      }
      else if (descr1 == 0x80)
      {
        var type = descr0;
        switch (type)
        {
          case 0:
            result.Value = moduleStream.ReadSByte();
            break;
          case 1:
            result.Value = moduleStream.ReadInt16();
            break;
          case 2:
            result.Value = moduleStream.ReadUInt16();
            break;
          case 3:
            result.Value = moduleStream.ReadInt32();
            break;
          case 4:
            // The four bytes hold an unsigned 32-bit value.
            result.Value = moduleStream.ReadUInt32();
            break;
          case 5:
            result.Value = moduleStream.ReadSingle();
            break;
          case 6:
            result.Value = moduleStream.ReadDouble();
            break;
          case 9:
            result.Value = moduleStream.ReadInt64();
            break;
          case 10:
            result.Value = moduleStream.ReadUInt64();
            break;
          case 16:
            result.Value = moduleStream.ReadBString();
            break;
          case 25:
            result.Value = moduleStream.ReadDecimal();
            // Any other type code reads nothing more, so Value stays null.
            break;
        }
      }

      // The name follows the payload, so it reads correctly only once the branch above has
      // consumed exactly the payload's bytes.
      result.Name = moduleStream.ReadCString();
      return result;
    }
  }
}
