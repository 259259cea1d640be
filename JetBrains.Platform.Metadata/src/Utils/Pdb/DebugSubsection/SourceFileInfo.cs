/*
 * Reads the file checksum subsection into PdbSource records keyed by each entry's byte offset
 * within that subsection, and exposes a set of functions keyed by metadata token. For each entry
 * the visitor resolves the name through the stream builder and, when a source-file stream exists,
 * reads three GUIDs from it; otherwise it uses empty GUIDs and the text document type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.SymbolStore;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils.Pdb.CvStruct;
using JetBrains.Metadata.Utils.Pdb.Common;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb.DebugSubsection
{
  public class SourceFileInfo
  {
    [NotNull]
    public readonly ReadOnlyDictionary<MetadataToken, PdbFunction> Functions;

    internal SourceFileInfo(IEnumerable<PdbFunction> functions)
    {
      // ToDictionary throws if two functions have the same token.
      Functions = new ReadOnlyDictionary<MetadataToken, PdbFunction>(functions.ToDictionary(f => f.Token));
    }
  }

  internal class SourceFileInfoVisitor : PdbDebugSubsectionVisitorBase
  {
    private readonly IPdbStreamBuilder myPdbStreamBuilder;
    private readonly IDictionary<int,PdbSource> myChecks;

    public SourceFileInfoVisitor(IPdbStreamBuilder pdbStreamBuilder, IDictionary<int, PdbSource> checks)
    {
      myPdbStreamBuilder = pdbStreamBuilder;
      myChecks = checks;
    }

    public override void Visit_FILECHKSMS(IBinaryReader moduleStream, int start, int stop)
    {
      while (moduleStream.Position < stop)
      {
        // The key is the offset from the subsection start, so the first entry gets 0.
        int index = moduleStream.Position - start;
        CV_FileCheckSum check = CV_FileCheckSum.ReadFromStream(moduleStream);

        string name = myPdbStreamBuilder.GetStreamName(check.Name);
        Guid file, computed, doctype;
        using (Stream stream = myPdbStreamBuilder.GetSrcFileStream(name))
        {
          if (stream != null)
          {
            StreamBinaryReader fileChecks = new StreamBinaryReader(stream);
            file = fileChecks.ReadGuid();
            computed = fileChecks.ReadGuid();
            doctype = fileChecks.ReadGuid();
          }
          else
          {
            file = Guid.Empty;
            computed = Guid.Empty;
            doctype = SymDocumentType.Text;
          }
        }

        // The GUIDs read as file, computed and doctype become LanguageGuid, VendorGuid and
        // DoctypeGuid.
        myChecks.Add(index, new PdbSource(index, name, doctype, file, computed));

        // Skips the entry's remaining check.Len bytes, then Align(4) moves to a 4-byte boundary
        // before the next entry.
        moduleStream.Position += check.Len;
        
        moduleStream.Align(4);
      }

      // A last entry that runs past stop leaves the position beyond it, which fails here.
      if (moduleStream.Position != stop)
      {
        throw new PdbException("Invalid stream position");
      }
    }
  }
}
