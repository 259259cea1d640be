/*
 * Collects symbols from a definitions stream. Managed procedures become PdbFunction entries in
 * myFuctions, 32-bit procedures become Proc32Scope entries in myScopes, and thunks have their
 * nested records parsed. Each handler reads the fixed record, moves the reader to stop, then
 * passes the reader, now positioned after the record, to the object it creates.
 */
using System.Collections.Generic;
using JetBrains.Metadata.Utils.Pdb.CvStruct;

namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  internal class ManagedFunctionListVisitor : PdbDefinitionVisitorBase
  {
    private readonly List<PdbFunction> myFuctions;
    private readonly ICollection<Proc32Scope> myScopes;

    public ManagedFunctionListVisitor(List<PdbFunction> fuctions, ICollection<Proc32Scope> scopes)
    {
      myFuctions = fuctions;
      myScopes = scopes;
    }

    public override void Visit_S_MANPROC(IBinaryReader moduleStream, int stop)
    {
      var sym = ManProcSym.ReadFromStream(moduleStream);
      moduleStream.Position = stop;

      myFuctions.Add(new PdbFunction(moduleStream, sym));
    }

    public override void Visit_S_THUNK(IBinaryReader moduleStream, int stop)
    {
      var sym = ThunkSym32.ReadFromStream(moduleStream);
      moduleStream.Position = stop;

      var thunkVisitor = new ThunkVisitor();
      // The thunk's nested records span from stop to sym.End and are parsed with a fresh
      // ThunkVisitor.
      PdbParser.ParseSymbolDefinitions(moduleStream, moduleStream.Position, (int) sym.End, thunkVisitor);
    }

    public override void Visit_S_PROC32(IBinaryReader moduleStream, int stop)
    {
      var sym = ProcSym32.ReadFromStream(moduleStream);
      moduleStream.Position = stop;

      myScopes.Add(new Proc32Scope(sym.Off, sym, moduleStream));
    }
  }
}
