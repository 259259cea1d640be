/*
 * Declares a definition visitor that adds nothing to PdbDefinitionVisitorBase.
 */
using JetBrains.Metadata.Utils.Pdb.CvStruct;
using JetBrains.Metadata.Utils.Pdb.Common;

namespace JetBrains.Metadata.Utils.Pdb.PdbDefinition
{
  internal class ThunkVisitor : PdbDefinitionVisitorBase
  {
  }
}
