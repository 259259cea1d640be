/*
 * Describes one source file: Index is the key the checksum parser assigns (the entry's offset in
 * that subsection), along with its name and three GUIDs.
 */
using System;

namespace JetBrains.Metadata.Utils.Pdb
{
  public class PdbSource
  {
    public readonly int Index;
    public readonly string Name;
    public readonly Guid DoctypeGuid;
    public readonly Guid LanguageGuid;
    public readonly Guid VendorGuid;

    public PdbSource(int index, string name, Guid doctypeGuid, Guid languageGuid, Guid vendorGuid)
    {
      Index = index;
      Name = name;
      DoctypeGuid = doctypeGuid;
      LanguageGuid = languageGuid;
      VendorGuid = vendorGuid;
    }
  }
}
