/*
 * Walks two kinds of record lists in a module stream and dispatches each record to a visitor.
 * Symbol records are a 16-bit length then a 16-bit kind; the listed procedure, block and thunk
 * kinds must be followed by an S_END record once the visitor returns, so a visitor handling them
 * has to leave the stream at that S_END. Debug subsections are a 32-bit kind and a 32-bit length,
 * and unknown kinds are skipped.
 */
using JetBrains.Metadata.Utils.Pdb.Common;
using JetBrains.Metadata.Utils.Pdb.PdbDefinition;
using JetBrains.Metadata.Utils.Pdb.DebugSubsection;

namespace JetBrains.Metadata.Utils.Pdb
{
  internal static class PdbParser
  {
    private static void Assert_S_END(IBinaryReader moduleStream, PdbSymbolDefinitions needFor)
    {
      // Reads only the S_END header, so the stream ends up four bytes past where it began.
      moduleStream.ReadUInt16(); // len
      PdbSymbolDefinitions end = (PdbSymbolDefinitions)moduleStream.ReadUInt16();
      if (end != PdbSymbolDefinitions.S_END) throw new PdbException(string.Format("Missing S_END {0}", needFor));
    }

    public static void ParseSymbolDefinitions(IBinaryReader moduleStream, int initialPosition, int endPosition, IPdbDefinitionVisitor visitor)
    {
      moduleStream.Position = initialPosition;
      while (moduleStream.Position < endPosition)
      {
        int len = (ushort)moduleStream.ReadUInt16();
        int start = (int)moduleStream.Position;
        // len counts the kind field and the body, e.g. len 6 read at position 100 gives start 102
        // and stop 108.
        int stop = start + len;
        PdbSymbolDefinitions id = (PdbSymbolDefinitions)(ushort)moduleStream.ReadUInt16();
        switch (id)
        {
          case PdbSymbolDefinitions.S_MANSLOT:
            visitor.Visit_S_MANSLOT(moduleStream, stop);
            break;

          case PdbSymbolDefinitions.S_GMANPROC:
          case PdbSymbolDefinitions.S_LMANPROC:
            visitor.Visit_S_MANPROC(moduleStream, stop);
            break;

          case PdbSymbolDefinitions.S_MANCONSTANT:
            visitor.Visit_S_MANCONSTANT(moduleStream, stop);
            break;

          // using
          case PdbSymbolDefinitions.S_UNAMESPACE:
            visitor.Visit_S_UNAMESPACE(moduleStream, stop);
            break;

          case PdbSymbolDefinitions.S_OEM:
            visitor.Visit_S_OEM(moduleStream, stop);
            break;

          case PdbSymbolDefinitions.S_BLOCK32:
            visitor.Visit_S_BLOCK32(moduleStream, stop);
            break;

          case PdbSymbolDefinitions.S_THUNK32:
            visitor.Visit_S_THUNK(moduleStream, stop);
            break;

          case PdbSymbolDefinitions.S_LPROC32:
          case PdbSymbolDefinitions.S_GPROC32:
            visitor.Visit_S_PROC32(moduleStream, stop);
            break;

          // S_END is only valid where a block's caller consumes it through Assert_S_END, so
          // meeting one here throws.
          case PdbSymbolDefinitions.S_END:
            moduleStream.Position = stop;
            throw new PdbException("Unexpected S_END");

          default: // не наше дело
            moduleStream.Position = stop;
            break;
        }

        // Runs after the visitor, so nested records must already be consumed and the stream left
        // at the closing S_END.
        switch (id)
        {
            // вариант для nomanagedcode
          case PdbSymbolDefinitions.S_BLOCK_V1:
          case PdbSymbolDefinitions.S_LPROC_V1:
          case PdbSymbolDefinitions.S_GPROC_V1:
          case PdbSymbolDefinitions.S_THUNK_V1:
          case PdbSymbolDefinitions.S_LPROC32_ST:
          case PdbSymbolDefinitions.S_GPROC32_ST:
          case PdbSymbolDefinitions.S_THUNK32:
          case PdbSymbolDefinitions.S_BLOCK32:
            // вариант для managedcode
          case PdbSymbolDefinitions.S_GPROC32:
          case PdbSymbolDefinitions.S_LPROC32:
          case PdbSymbolDefinitions.S_GMANPROC:
          case PdbSymbolDefinitions.S_LMANPROC:
            Assert_S_END(moduleStream, id);
            break;
        }
      }

      // A record whose length runs past endPosition leaves the position beyond it and fails here.
      if (moduleStream.Position != endPosition)
      {
        throw new PdbException("Not at endPosition");
      }
    }

    public static void ParseDebugSubsection(IBinaryReader moduleStream, int initialPosition, int endPosition, IPdbDebugSubsectionVisitor visitor)
    {
      moduleStream.Position = initialPosition;
      while (moduleStream.Position < endPosition)
      {
        PdbDebugSubsection subsectionName = (PdbDebugSubsection)moduleStream.ReadUInt32();
        int len = moduleStream.ReadInt32();
        int start = moduleStream.Position;
        // A handled subsection's visitor must itself move the position to stop, since nothing here
        // does so, and no end check follows the loop.
        int stop = start + len;
        switch (subsectionName)
        {
          case PdbDebugSubsection.FILECHKSMS:
            visitor.Visit_FILECHKSMS(moduleStream, start, stop);
            break;
          case PdbDebugSubsection.LINES:
            visitor.Visit_LINES(moduleStream, start, stop);
            break;
          default:
            moduleStream.Position = stop;
            break;
        }
      }
    }
  }
}
