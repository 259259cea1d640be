/*
 * Resolves a local variable's name in two lookups: the method's token in the source file info's
 * function map, then the variable index in that function's slot map. A missing key or null entry
 * at either step returns null instead of throwing.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  public class LocalVariablesNameProvider : IMetadataLocalVariablesNameProvider
  {
    private readonly SourceFileInfo mySourceFileInfo;

    public LocalVariablesNameProvider([NotNull] SourceFileInfo sourceFileInfo)
    {
      if (sourceFileInfo == null) throw new ArgumentNullException("sourceFileInfo");
      mySourceFileInfo = sourceFileInfo;
    }

    public string GetVariableName(IMetadataMethod methodBody, int index)
    {
      PdbFunction pdbFunction;
      if (!mySourceFileInfo.Functions.TryGetValue(methodBody.Token, out pdbFunction))
        return null;

      if (pdbFunction == null)
        return null;

      PdbVariable pdbVariable;
      // The int index is reinterpreted as uint to match the slot map's key type.
      if (!pdbFunction.Slots.TryGetValue((uint) index, out pdbVariable))
        return null;

      if (pdbVariable == null)
        return null;

      return pdbVariable.Name;
    }
  }
}
