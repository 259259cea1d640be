/*
 * Attaches line information from a lines subsection to managed functions. The section header's
 * section and offset locate a function in myFuncs by binary search with PdbFunction.ByAddress, so
 * myFuncs must be sorted by that comparer. Each following block names a source file by its key in
 * myChecks and lists line entries, then optional column entries. All blocks are flattened into
 * PdbLine values sorted by offset and added to the function; when no matching function lacks
 * lines, the reader jumps to stop.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils.Pdb.CvStruct;

namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  internal class ManagedLinesVisitor : PdbDebugSubsectionVisitorBase
  {
    private readonly PdbFunction[] myFuncs;
    private readonly IDictionary<int, PdbSource> myChecks;

    public ManagedLinesVisitor(PdbFunction[] funcs, IDictionary<int, PdbSource> checks)
    {
      myFuncs = funcs;
      myChecks = checks;
    }

    public override void Visit_LINES(IBinaryReader moduleStream, int start, int stop)
    {
      var lines_section = CV_LineSection.ReadFromStream(moduleStream);

      var func = FindFirstFunctionWithoutLines(lines_section.Sec, lines_section.Off);
      if (func == null)
      {
        // Moving to stop keeps the caller positioned at the next subsection even though this one
        // is ignored.
        moduleStream.Position = stop;
        return;
      }

      var linesBlocks = new List<PdbLinesBlock>();
      while (moduleStream.Position < stop)
      {
        var check = CV_SourceFile.ReadFromStream(moduleStream);
        // Flag bit 0 means each line entry has a column entry, making it 12 bytes instead of 8.
        // The check rejects counts that would read past stop; for example, 3 entries with columns
        // need 36 bytes.
        var entrySize = (lines_section.Flags & 0x0001) == 0 ? 8L : 12L;
        if (check.Count * entrySize > stop - moduleStream.Position)
          throw new IndexOutOfRangeException();

        var seqs = new PdbSequencePoint[check.Count];
        var lines = new CV_Line[check.Count];

        // A block stores all line entries first and then all column entries, so lines are buffered
        // before being paired with columns.
        for (var i = 0; i < check.Count; i++)
        {
          lines[i] = CV_Line.ReadFromStream(moduleStream);
        }

        for (var i = 0; i < check.Count; i++)
        {
          var column = (lines_section.Flags & 0x0001) == 0
            ? new CV_Column()
            : CV_Column.ReadFromStream(moduleStream);

          seqs[i] = new PdbSequencePoint(lines[i], column);
        }

        // The file index must be a key in myChecks, or the dictionary indexer throws.
        var file = myChecks[(int)check.Index];
        linesBlocks.Add(new PdbLinesBlock(file, seqs));
      }

      func.AddLines(PdbLine.ExtractLinesFromLinesBlock(linesBlocks));
    }

    /// <summary>
    /// Several functions can share an address, and BinarySearch lands on any one of them. If that
    /// match lacks lines, the search walks back to the earliest adjacent match that also lacks
    /// lines. Otherwise it walks forward and returns the next match without lines, or null. For
    /// example, with matches at 2 and 3 both lacking lines, landing on 3 returns index 2.
    /// </summary>
    [CanBeNull]
    private PdbFunction FindFirstFunctionWithoutLines(ushort sec, uint off)
    {
      // A PdbFunction holding only section and offset, used solely as the comparison key.
      var key = new PdbFunction(sec, off);
      var existingIdx = Array.BinarySearch(myFuncs, key, PdbFunction.ByAddress);

      if (existingIdx < 0)
        return null;

      var firstMatched = myFuncs[existingIdx];

      if (!firstMatched.HasLines)
      {
        while (existingIdx > 0)
        {
          var preceding = myFuncs[--existingIdx];
          if (PdbFunction.ByAddress.Compare(preceding, key) != 0)
            return firstMatched;
          if (preceding.HasLines)
            return firstMatched;
          firstMatched = preceding;
        }

        return firstMatched;
      }

      while (existingIdx < myFuncs.Length - 1)
      {
        var next = myFuncs[++existingIdx];
        if (PdbFunction.ByAddress.Compare(next, key) != 0)
          return null;
        if (!next.HasLines)
          return next;
      }

      return null;
    }
  }
}
