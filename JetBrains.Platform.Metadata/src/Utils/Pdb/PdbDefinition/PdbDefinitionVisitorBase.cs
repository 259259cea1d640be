/*
 * Base symbol visitor in which every record kind throws NotSupportedException unless a subclass
 * overrides its Visit method. A visitor handed to the parser must therefore override each kind the
 * stream may contain, as ManagedFunctionListVisitor does for managed procedures, thunks and 32-bit
 * procedures.
 */
using System.Collections.Generic;

namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  internal class PdbDefinitionVisitorBase : IPdbDefinitionVisitor
  {
    private static readonly Stack<PdbSymbolDefinitions> myRec = new Stack<PdbSymbolDefinitions>();
    private static readonly Stack<PdbSymbolDefinitions> myNeedSEndRec = new Stack<PdbSymbolDefinitions>();

    /// <summary>
    /// Ignores its arguments and throws before touching the reader, so the position stays at the
    /// start of the unsupported record.
    /// </summary>
    private void DefaultHandler(IBinaryReader moduleStream, int stop)
    {
      throw new System.NotSupportedException("Section not supported");
    }

    public virtual void Visit_S_OEM(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_BLOCK32(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_MANSLOT(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_MANCONSTANT(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_UNAMESPACE(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_MANPROC(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_THUNK(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }

    public virtual void Visit_S_PROC32(IBinaryReader moduleStream, int stop)
    {
      DefaultHandler(moduleStream, stop);
    }
  }
}
