/*
 * Reads the CLI header of a managed PE image field by field, from a reader positioned at its
 * start, and exposes each field through a read-only property. The constructor reads the fields in
 * their on-disk order, so the reader ends just past the last directory. The one derived value is
 * MetadataStartOffset, which needs the PEFile to translate the metadata RVA.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Metadata.Utils.PE
{
  /// <summary>
  /// CLIHeader structure. Contains information used when 
  /// loading the .NET runtime.
  /// </summary>
  public sealed class CLIHeader
  {
    private readonly DataDirectory myCodeManagerTable;
    private readonly DataDirectory myEapTableJumps;
    private readonly int myEpToken;
    private readonly CLIFlags myFlags;
    private readonly DataDirectory myManagedNativeHeader;
    private readonly DataDirectory myMetadata;
    private readonly int myMetadataStartOffset;
    private readonly DataDirectory myResources;
    private readonly ushort myRuntimeVersionMajor;
    private readonly ushort myRuntimeVersionMinor;
    private readonly uint mySize;
    private readonly DataDirectory mySnSignature;
    private readonly DataDirectory myVtblFixups;

    public CLIHeader([NotNull] IBinaryReader reader, [NotNull] PEFile file)
    {
      mySize = reader.ReadUInt32();
      myRuntimeVersionMajor = reader.ReadUInt16();
      myRuntimeVersionMinor = reader.ReadUInt16();

      // Each DataDirectory reads a 4-byte RVA followed by a 4-byte size. Reordering any of these
      // calls would shift every field read after it.
      myMetadata = new DataDirectory(reader);
      myFlags = (CLIFlags) reader.ReadUInt32();
      myEpToken = reader.ReadInt32();
      myResources = new DataDirectory(reader);
      mySnSignature = new DataDirectory(reader);
      myCodeManagerTable = new DataDirectory(reader);
      myVtblFixups = new DataDirectory(reader);
      myEapTableJumps = new DataDirectory(reader);
      myManagedNativeHeader = new DataDirectory(reader);
      
      // A metadata directory of size 0 yields -1 instead of a translated address, so callers can
      // test for its absence. Otherwise the RVA is passed to file.RvaToVa and the result is
      // stored.
      myMetadataStartOffset = myMetadata.Size != 0 ? file.RvaToVa(myMetadata.RVA) : -1;
    }

    public uint Size
    {
      get { return mySize; }
    }

    public ushort MajorRuntimeVersion
    {
      get { return myRuntimeVersionMajor; }
    }

    public ushort MinorRuntimeVersion
    {
      get { return myRuntimeVersionMinor; }
    }

    public DataDirectory MetaData
    {
      get { return myMetadata; }
    }

    public CLIFlags Flags
    {
      get { return myFlags; }
    }

    public int EntryPointToken
    {
      get { return myEpToken; }
    }

    public DataDirectory Resources
    {
      get { return myResources; }
    }

    public DataDirectory StrongNameSignature
    {
      get { return mySnSignature; }
    }

    public DataDirectory CodeManagerTable
    {
      get { return myCodeManagerTable; }
    }

    public DataDirectory VTableFixups
    {
      get { return myVtblFixups; }
    }

    public DataDirectory ExportAddressTableJumps
    {
      get { return myEapTableJumps; }
    }

    public DataDirectory ManagedNativeHeader
    {
      get { return myManagedNativeHeader; }
    }

    public int MetadataStartOffset
    {
      get { return myMetadataStartOffset; }
    }
  }
}
