/*
 * Pairs one source file with the sequence points recorded for it, storing both references as
 * given.
 */
namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  internal class PdbLinesBlock
  {
    public readonly PdbSource File;
    public readonly PdbSequencePoint[] SequencePoints;

    public PdbLinesBlock(PdbSource file, PdbSequencePoint[] sequencePoints)
    {
      File = file;
      SequencePoints = sequencePoints;
    }
  }
}
