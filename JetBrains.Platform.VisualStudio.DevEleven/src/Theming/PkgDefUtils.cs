/*
 * Serializes the theme color records of one category into a binary blob of Visual Studio theme
 * colors. PackThemeCategory writes a fixed header, then each record through WriteColorRecord, and
 * finally seeks back to patch the leading length field. Every background and foreground goes
 * through WriteColor, which chooses one of four encodings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.DevEleven.Theming
{
  public static class PkgDefUtils
  {
    public static readonly Guid LightThemeGuid = Guid.Parse(@"{de3dbbcd-f642-433c-8353-8f1df4370aba}");
    public static readonly Guid DarkThemeGuid = Guid.Parse(@"{1ded0138-47ce-435e-84ef-9ec1f439b749}");
    public static readonly Guid HighContrastThemeGuid = Guid.Parse(@"{a5c004b4-2d4b-494e-bf01-45fc492522c7}");

    public static byte[] PackThemeCategory(
      Guid categoryGuid,
      ICollection<ThemeColorRecord> colorRecords)
    {
      // header fields:
      // length (4 bytes)
      // revision for format (4 bytes, always 11)
      // number of categories (4 bytes)
      // category GUID (16 bytes)
      // number of colors defined (4 bytes)

      MemoryStream ms = new MemoryStream();
      // For a new stream this is 0; it is kept so that the length patch below can seek back to the
      // start.
      long startPos = ms.Position;
      using (BinaryWriter bw = new BinaryWriter(ms))
      {
        // The placeholder is later overwritten with the byte count of the whole buffer, header and
        // records together.
        bw.Write(-1);           // temporarily length of header is -1
        bw.Write(11);           // revision number is 11
        bw.Write(1);            // 1 pkgdef category (vanilla color theme)
        bw.Write(categoryGuid.ToByteArray());
        // The count comes from the collection, so it matches the number of records enumerated
        // below.
        bw.Write(colorRecords.Count);

        foreach (var colorRecord in colorRecords)
        {
          WriteColorRecord(bw, colorRecord);
        }

        // now reset the length of the header
        {
          long endPos = ms.Position;
          ms.Position = startPos;
          // For example, the header takes 4+4+4+16+4 = 32 bytes, and one record named A with a raw
          // background and an automatic foreground adds 4+1+5+5 = 15 bytes, so 47 is written.
          bw.Write((int)(endPos - startPos));
          ms.Position = endPos;
        }
      }

      return ms.ToArray();
    }

    private static void WriteColorRecord(BinaryWriter sw, ThemeColorRecord record)
    {
      // Names are length-prefixed UTF-8: a 4-byte byte count, then the bytes, with no terminator.
      byte[] nameBytes = Encoding.UTF8.GetBytes(record.Name);
      sw.Write(nameBytes.Length);
      sw.Write(nameBytes);
      WriteColor(sw, record.Background, record.PaletteBackground, record.AutoBackground, record.Type);
      WriteColor(sw, record.Foreground, record.PaletteForeground, record.AutoForeground, record.Type);
    }

    private static void WriteColor(
      BinaryWriter sw,
      Color? color,
      uint? palette,
      bool auto,
      __VSCOLORTYPE colorType)
    {
      // The order of precedence is automatic, then explicit color, then palette index, then
      // invalid. A record with both a color and a palette value set keeps only the color.
      if (auto)
      {
        WriteAutomatic(sw);
        return;
      }

      if (color != null)
      {
        WriteSingleColor(sw, color.Value);
        return;
      }

      if (palette != null)
      {
        WriteUintColor(sw, palette.Value, colorType);
        return;
      }

      WriteInvalid(sw);
    }

    private static void WriteAutomatic(BinaryWriter sw)
    {
      sw.Write((byte) __VSCOLORTYPE.CT_AUTOMATIC);
      sw.Write((uint) 0);
    }

    private static void WriteUintColor(BinaryWriter sw, uint paletteColorIndex, __VSCOLORTYPE colorType)
    {
      sw.Write((byte)colorType);
      sw.Write(paletteColorIndex);
    }

    private static void WriteInvalid(BinaryWriter sw)
    {
      // Unlike the other encodings, this writes the type byte alone, 1 byte instead of 5.
      sw.Write((byte)__VSCOLORTYPE.CT_INVALID);
    }

    private static void WriteSingleColor(BinaryWriter sw, Color color)
    {
      // A raw color is stored as the type byte followed by R, G, B and A, one byte each.
      sw.Write((byte)__VSCOLORTYPE.CT_RAW);
      sw.Write(color.R);
      sw.Write(color.G);
      sw.Write(color.B);
      sw.Write(color.A);
    }
  }
}
