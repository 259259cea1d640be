/*
 * Decodes one constant value from a binary reader according to its metadata element type and
 * returns it boxed as an object.
 */
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.Impl
{
  internal static class LiteralValueDecoder
  {
    #region Interface
    /// <summary>
    /// Reads a single value whose width follows from elementType; len is used only for strings,
    /// where it is handed to ReadStringUnicode.
    /// </summary>
    internal static object GetLiteralValue(ElementType elementType, IBinaryReader rdr, int len)
    {
      switch (elementType)
      {
        case ElementType.Bool: return rdr.ReadByte() != 0;
        case ElementType.Char: return rdr.ReadChar();
        case ElementType.I1: return rdr.ReadSByte();
        case ElementType.U1: return rdr.ReadUInt8();
        case ElementType.I2: return rdr.ReadInt16();
        case ElementType.U2: return rdr.ReadUInt16();
        case ElementType.I4: return rdr.ReadInt32();
        case ElementType.U4: return rdr.ReadUInt32();
        case ElementType.I8: return rdr.ReadInt64();
        case ElementType.U8: return rdr.ReadUInt64();
        case ElementType.R4: return rdr.ReadSingle();
        case ElementType.R8: return rdr.ReadDouble();
        // Class, Void and End have nothing read for them here, so the reader is not advanced and
        // null is returned.
        case ElementType.Class: return null;
        case ElementType.Void: return null;
        case ElementType.End: return null;
        case ElementType.String: return rdr.ReadStringUnicode(len);
      }

      // Unrecognised element types are logged instead of thrown and also yield null, the same
      // result as Class, Void and End.
      Logger.LogMessage("Unknown element type in GetLiteralValue: " + elementType);
      return null;
    }
    #endregion
  }
}
