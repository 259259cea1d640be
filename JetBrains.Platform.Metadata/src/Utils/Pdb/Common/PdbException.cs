/*
 * Signals malformed or unsupported PDB data found while parsing.
 */
using System;

namespace JetBrains.Metadata.Utils.Pdb.Common
{
  public class PdbException : Exception
  {
    public PdbException(string message) : base(message)
    {
    }
  }
}
