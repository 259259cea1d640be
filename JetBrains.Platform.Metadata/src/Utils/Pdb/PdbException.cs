/*
 * Raised when PDB data does not have the structure the readers expect.
 */
using System;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbException : Exception
  {
    public PdbException(string message)
      : base(message)
    {
    }
  }
}
