/*
 * Represents one function from a PDB module stream and provides static entry points that walk a
 * module's symbol records and debug subsections. The managed-procedure constructor parses the
 * function's nested records up to proc.End, then turns the collected slots into a map by slot
 * index; line data is attached later through AddLines. LoadManagedFunctions collects functions,
 * LoadReadSourceFileInfo builds the offset-keyed source map, and LoadManagedLines passes functions
 * and sources to the lines visitor over a subsection range. Two comparers order functions by
 * segment and address, the second breaking ties by token value.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils.Pdb.CvStruct;
using JetBrains.Metadata.Utils.Pdb.Common;
using JetBrains.Metadata.Utils.Pdb.PdbDefinition;
using JetBrains.Metadata.Utils.Pdb.DebugSubsection;
using JetBrains.Util;
using System.Collections;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbFunction
  {
    internal static readonly IComparer<PdbFunction> ByAddress = new PdbFunctionsByAddress();
    public static readonly IComparer<PdbFunction> ByAddressAndToken = new PdbFunctionsByAddressAndToken();
    private static readonly Guid MsilMetaData = new Guid(0xC6EA3FC9, 0x59B3, 0x49D6, 0xBC, 0x25, 0x09, 0x02, 0xBB, 0xAB, 0xB4, 0x60);

    private readonly string myModuleName;
    private MetadataToken myToken;
    public readonly ushort Segment;
    public readonly uint Address;
    private readonly PdbConstant[] myConstants;
    /// <summary>
    /// Starts empty so functions built from data symbols or from a segment and offset still return
    /// a non-null map.
    /// </summary>
    private readonly ReadOnlyDictionary<uint, PdbVariable> mySlots = new ReadOnlyDictionary<uint, PdbVariable>(new Dictionary<uint, PdbVariable>());
    private readonly string[] myUsedNamespaces;
    /// <summary>
    /// Null until AddLines runs, which is what HasLines reports.
    /// </summary>
    private PdbLine[] myLines;
    public readonly string Name;

    public MetadataToken Token
    {
      get { return myToken; }
      internal set { myToken = value; }
    }

    [CanBeNull]
    public PdbLine[] Lines
    {
      get { return myLines; }
    }

    [NotNull]
    public ReadOnlyDictionary<uint, PdbVariable> Slots
    {
      get { return mySlots; }
    }

    internal PdbFunction(IBinaryReader moduleStream, ManProcSym proc)
    {
      // Only segment 1 is accepted, and a managed procedure with a parent or next link is
      // rejected; both cases throw.
      if (proc.Seg != 1)
      {
        throw new PdbException(String.Format("Segment is {0}, not 1.", proc.Seg));
      }

      if (proc.Parent != 0 || proc.Next != 0)
      {
        throw new PdbException(String.Format("Warning parent={0}, next={1}", proc.Parent, proc.Next));
      }

      Token = proc.Token;
      Segment = proc.Seg;
      Address = proc.Off;
      Name = proc.Name;

      List<string> usedNamespaces = new List<string>();
      List<AttrSlotSym> slots = new List<AttrSlotSym>();
      List<PdbConstant> constants = new List<PdbConstant>();
      IPdbDefinitionVisitor visitor = new PdbFunctionVisitor(Address, slots, usedNamespaces, constants);
      // Parsing starts at the stream's current position and stops at proc.End; slots from nested
      // blocks arrive in the same list.
      PdbParser.ParseSymbolDefinitions(moduleStream, (int)moduleStream.Position, (int)proc.End, visitor);

      myConstants = constants.ToArray();

      IDictionary<uint, PdbVariable> arguments = new Dictionary<uint, PdbVariable>();
      // When several slots share an index, the first one seen wins, e.g. two slots with index 2
      // keep the earlier name.
      foreach (AttrSlotSym slot in slots)
      {
        if (!arguments.ContainsKey(slot.SlotIndex))
        {
          arguments[slot.SlotIndex] = new PdbVariable(slot);
        }
      }
      mySlots = new ReadOnlyDictionary<uint, PdbVariable>(arguments);

      myUsedNamespaces = usedNamespaces.ToArray();
    }

    /// <summary>
    /// Data symbols supply only token, segment, address and name; the token comes from the type
    /// index.
    /// </summary>
    internal PdbFunction(IBinaryReader moduleStream, DatasSym32 datas)
    {
      Token = new MetadataToken(datas.Typind);
      Segment = datas.Seg;
      Address = datas.Off;
      Name = datas.Name;
    }

    public PdbFunction(ushort sec, uint off)
    {
      Segment = sec;
      Address = off;
    }

    internal bool HasLines
    {
      get { return myLines != null; }
    }

    /// <summary>
    /// Lines can be attached once; a second call throws.
    /// </summary>
    internal void AddLines(PdbLine[] linesBlock)
    {

      if (HasLines)
      {
        throw new PdbException("Function allready has lines");
      }

      myLines = linesBlock;
    }

    [NotNull]
    public static PdbFunction[] LoadManagedFunctions(StreamBinaryReader moduleStream, int initialPosition, int endPosition)
    {
      List<PdbFunction> funcs = new List<PdbFunction>();
      List<Proc32Scope> blocks = new List<Proc32Scope>();
      IPdbDefinitionVisitor visitor = new ManagedFunctionListVisitor(funcs, blocks);

      // Only what the visitor adds to funcs is returned; the blocks list is not.
      PdbParser.ParseSymbolDefinitions(moduleStream, initialPosition, endPosition, visitor);

      return funcs.ToArray();
    }

    [NotNull]
    public static ReadOnlyDictionary<int, PdbSource> LoadReadSourceFileInfo(StreamBinaryReader moduleStream, int startManagedLines, int endManagedLines, IPdbStreamBuilder pdbStreamBuilder)
    {
      // Keys are entry offsets within the checksum subsection, as SourceFileInfoVisitor assigns
      // them.
      Dictionary<int, PdbSource> checks = new Dictionary<int, PdbSource>();

      IPdbDebugSubsectionVisitor visitor2 = new SourceFileInfoVisitor(pdbStreamBuilder, checks);
      PdbParser.ParseDebugSubsection(moduleStream, startManagedLines, endManagedLines, visitor2);

      return new ReadOnlyDictionary<int, PdbSource>(checks);
    }

    public static void LoadManagedLines(StreamBinaryReader moduleStream, int startManagedLines, int endManagedLines, PdbFunction[] func, IDictionary<int, PdbSource> checks)
    {
      // The functions and source map go to ManagedLinesVisitor while the given subsection range is
      // walked.
      IPdbDebugSubsectionVisitor debugSubsectionVisitor = new ManagedLinesVisitor(func, checks);

      PdbParser.ParseDebugSubsection(moduleStream, startManagedLines, endManagedLines, debugSubsectionVisitor);
    }

    public static void SkipDebugSubsection(StreamBinaryReader moduleStream, int initialPosition, int endPosition)
    {
      // Only endPosition is used; the stream jumps there without reading.
      moduleStream.Position = endPosition;
    }

    public void MergeFunction(PdbFunction pdbFunction)
    {
      throw new PdbException("Allready exists function with same token");
    }

    private class PdbFunctionsByAddress : IComparer<PdbFunction>
    {
      public int Compare(PdbFunction fx, PdbFunction fy)
      {
        // Segment is compared before Address, e.g. (1, 0x900) sorts before (2, 0x10).
        if (fx.Segment < fy.Segment) return -1;
        if (fx.Segment > fy.Segment) return 1;

        if (fx.Address < fy.Address) return -1;
        if (fx.Address > fy.Address) return 1;

        return 0;
      }
    }

    private class PdbFunctionsByAddressAndToken : IComparer<PdbFunction>
    {
      private readonly PdbFunctionsByAddress myComparer = new PdbFunctionsByAddress();

      public int Compare(PdbFunction fx, PdbFunction fy)
      {
        // Equal addresses fall back to token value, e.g. tokens 3 and 5 at the same address give
        // -1.
        int c = myComparer.Compare(fx, fy);
        if (c != 0) return c;

        MetadataToken t1 = fx.Token;
        MetadataToken t2 = fy.Token;

        if (t1.Value < t2.Value) return -1;
        if (t1.Value > t2.Value) return 1;

        return 0;
      }
    }
  }
}
