/*
 * Default subsection visitor that skips each subsection by moving the reader to stop; subclasses
 * override only the kinds they parse.
 */
namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  internal class PdbDebugSubsectionVisitorBase : IPdbDebugSubsectionVisitor
  {
    public virtual void Visit_FILECHKSMS(IBinaryReader moduleStream, int start, int stop)
    {
      moduleStream.Position = stop;
    }

    public virtual void Visit_LINES(IBinaryReader moduleStream, int start, int stop)
    {
      moduleStream.Position = stop;
    }
  }
}
