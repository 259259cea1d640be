/*
 * Pairs a sequence point with the source file it came from. ExtractLinesFromLinesBlock flattens
 * lines blocks into one PdbLine per sequence point, and MergeLines concatenates two line arrays.
 * Both sort the result by sequence point offset alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils.Pdb.DebugSubsection;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbLine
  {
    public readonly PdbSource File;
    public readonly PdbSequencePoint SequencePoint;

    private PdbLine(PdbSource file, PdbSequencePoint sequencePoint)
    {
      File = file;
      SequencePoint = sequencePoint;
    }

    internal static PdbLine[] ExtractLinesFromLinesBlock(IEnumerable<PdbLinesBlock> linesBlocks)
    {
      // Each sequence point keeps the file of the block it came from.
      var result = linesBlocks.SelectMany(linesBlock => linesBlock.SequencePoints, (linesBlock, sequencePoint) => new PdbLine(linesBlock.File, sequencePoint)).ToArray();
      // Array.Sort is not stable, so lines with equal offsets may end up in any order relative to
      // each other.
      Array.Sort(result, Comparison);
      return result;
    }

    internal static PdbLine[] MergeLines([NotNull] PdbLine[] lines1, [NotNull] PdbLine[] lines2)
    {
      if (lines1 == null) throw new ArgumentNullException("lines1");
      if (lines2 == null) throw new ArgumentNullException("lines2");

      // Arrays of 2 and 3 lines give 5 slots: the first array's lines, then the second's, before
      // the combined array is re-sorted by offset.
      var result = new PdbLine[lines1.Length + lines2.Length];
      Array.Copy(lines1, 0, result, 0, lines1.Length);
      Array.Copy(lines2, 0, result, lines1.Length, lines2.Length);
      Array.Sort(result, Comparison);
      return result;
    }

    private static int Comparison(PdbLine line1, PdbLine line2)
    {
      if (line1.SequencePoint.Offset > line2.SequencePoint.Offset)
        return 1;

      if (line1.SequencePoint.Offset < line2.SequencePoint.Offset)
        return -1;

      return 0;
    }
  }
}
