/*
 * Reads an assembly's identity directly from the ECMA-335 metadata tables of an image without
 * loading it. CreateReader finds the metadata, either at the start of the data or through the PE
 * file's CLI header, and wraps it in a StreamsManager. The instance methods then read the single
 * Assembly row, the AssemblyRef rows and the Module row's MVID through that manager. The static
 * path helpers open the file, run these steps inside the read callback, and turn any exception
 * into a logged null result.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Access.ILReader;
using JetBrains.Metadata.Utils.PE;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils
{

  public class AssemblyNameReader
  {
    private readonly StreamsManager myStreamsManager;

    internal AssemblyNameReader([NotNull] StreamsManager streamsManager)
    {
      if (streamsManager == null)
        throw new ArgumentNullException("streamsManager");

      myStreamsManager = streamsManager;
    }

    public Guid GetMvid()
    {
      // Module row 1 holds Generation (2 bytes), Name (a string index) and Mvid (a GUID heap
      // index) in that order. The first two reads only move past those columns, so their order
      // must match the table layout.
      var table = myStreamsManager.Tables.GetTableRow(MetadataTableId.Module, 1);
      table.ReadUInt16(); 
      table.ReadString(); 
      return myStreamsManager.GetGuid(table.ReadGuid()); 
    }

    public AssemblyNameInfo GetAssemblyName()
    {
      // The Assembly table has zero or one rows; with zero rows the image has no assembly identity
      // and null is returned.
      if (myStreamsManager.Tables.TableRows[(int) MetadataTableId.Assembly] == 0)
        return null;

      var assemblyTable = myStreamsManager.Tables.GetTableRow(MetadataTableId.Assembly, 1);
      // Columns are read in table order and each read advances the row cursor, so reordering these
      // lines would shift every later value.
      var hashAlgId = assemblyTable.ReadUInt32();
      var metaVerMajor = assemblyTable.ReadUInt16();
      var metaVerMinor = assemblyTable.ReadUInt16();
      var bldVerMajor = assemblyTable.ReadUInt16();
      var bldVerMinor = assemblyTable.ReadUInt16();
      var flags = assemblyTable.ReadUInt32();
      var pubKeyToken = assemblyTable.ReadBlob();
      var name = assemblyTable.ReadString();
      var locale = assemblyTable.ReadString();
      var version = AssemblyNameExtensions.CreateVersion(metaVerMajor, metaVerMinor, bldVerMajor, bldVerMinor);
      // Passing 0 as the blob index makes the helper set only an empty token. The key blob is
      // handled below with this row's hashAlgId, whereas the helper always uses SHA1_ALG_ID.
      var assemblyName = CreateAssemblyName(name, version, 0, locale, flags);
      if (assemblyName == null)
        return null;

      if (pubKeyToken != 0)
      {
        var pubKeyBytes = myStreamsManager.GetBlob(pubKeyToken).ToArray();
        // A blob counts as a full key when the PublicKey flag is set or when it is longer than
        // eight bytes; such a key goes through SetPublicKey and gets a computed token. An 8-byte
        // blob without the flag is stored as the token itself.
        if ((assemblyName.Flags & AssemblyNameInfoFlags.PublicKey) != 0 || pubKeyBytes.Length > AssemblyNameInfo.PUBLIC_TOKEN_LENGTH)
          assemblyName.SetPublicKey(pubKeyBytes, hashAlgId);
        else
          assemblyName.SetPublicKeyToken(pubKeyBytes);
      }
      else
        assemblyName.SetPublicKeyToken(EmptyArray<byte>.Instance);

      return assemblyName;
    }

    /// <summary>
    /// Metadata rows are 1-based, hence rowNo + 1 for both the row read and the token. Rows with an
    /// empty name are dropped, so the returned tokens may skip row numbers; the list is built
    /// eagerly.
    /// </summary>
    internal IEnumerable<KeyValuePair<MetadataToken, AssemblyNameInfo>> GetReferences()
    {
      var list = new List<KeyValuePair<MetadataToken, AssemblyNameInfo>>();
      for (var rowNo = 0; rowNo < myStreamsManager.Tables.TableRows[(int) MetadataTableId.AssemblyRef]; rowNo++)
      {
        var table = myStreamsManager.Tables.GetTableRow(MetadataTableId.AssemblyRef, rowNo + 1);
        var majorVersion = table.ReadUInt16();
        var minorVersion = table.ReadUInt16();
        var buildNumber = table.ReadUInt16();
        var revisionNumber = table.ReadUInt16();
        var flags = table.ReadUInt32();
        var pubKeyToken = table.ReadBlob();
        var name = table.ReadString();
        var cultureInfo = table.ReadString();            
        var reference = CreateAssemblyName(name, AssemblyNameExtensions.CreateVersion(majorVersion, minorVersion, buildNumber, revisionNumber), pubKeyToken, cultureInfo, flags);
        if (reference == null)
          continue;

        list.Add(new KeyValuePair<MetadataToken, AssemblyNameInfo>(new MetadataToken(MetadataTableId.AssemblyRef, rowNo + 1), reference));
      }
      return list;
    }

    /// <summary>
    /// Returns null when the name string is empty. Culture starts as neutral and is replaced only
    /// for a non-zero culture index, and an empty culture string becomes neutral again through the
    /// CultureInfo setter.
    /// </summary>
    private AssemblyNameInfo CreateAssemblyName(int name, Version version, int pubKeyToken, int culture, uint flags)
    {
      var assFlags = (AssemblyNameInfoFlags) flags;
      var assemblyName = myStreamsManager.GetString(name);
      if (string.IsNullOrEmpty(assemblyName))
        return null;

      // The initializer assignments run in order, each through its setter, so Flags loses any
      // processor-architecture bits carried by the row.
      var assemblyRef = new AssemblyNameInfo { Name = assemblyName, Version = version, Flags = assFlags, CultureInfo = "neutral" };
      if (culture != 0)
        assemblyRef.CultureInfo = myStreamsManager.GetString(culture);
      
      if (pubKeyToken != 0)
      {
        var pubKeyBytes = myStreamsManager.GetBlob(pubKeyToken).ToArray();
        if ((assFlags & AssemblyNameInfoFlags.PublicKey) != 0 || pubKeyBytes.Length > AssemblyNameInfo.PUBLIC_TOKEN_LENGTH)
          assemblyRef.SetPublicKey(pubKeyBytes, AssemblyNameInfo.SHA1_ALG_ID);
        else
          assemblyRef.SetPublicKeyToken(pubKeyBytes);
      }
      else
        assemblyRef.SetPublicKeyToken(EmptyArray<byte>.Instance);

      return assemblyRef;
    }

    /// <summary>
    /// With metadataOnly the reader's data is taken to be the metadata itself; otherwise the PE
    /// headers are parsed and the metadata range named by the CLI header is sliced out. Returns
    /// null when there is no CLI header, meaning the file is not a managed image.
    /// </summary>
    [CanBeNull]
    public static AssemblyNameReader CreateReader(IBinaryReader reader, string imageMoniker, bool metadataOnly = false)
    {
      IBlob blob;
      if (metadataOnly)
        blob = new BlobOnReader(reader);
      else
      {
        var peFile = new PEFile(reader);
        var cliHeader = peFile.CLIHeader;
        if (cliHeader == null)
          return null;

        blob = new BlobOnReader(reader).Slice(cliHeader.MetadataStartOffset, cliHeader.MetaData.Size);
      }

      var streamsManager = new StreamsManager(blob, imageMoniker);
      return new AssemblyNameReader(streamsManager);
    }

    /// <summary>
    /// Returns null when the file does not exist, is not a managed image, or has no Assembly row.
    /// Any exception is logged and also becomes null. The result leaves the ReadStream callback
    /// through the captured local.
    /// </summary>
    [CanBeNull]
    public static AssemblyNameInfo GetAssemblyName([NotNull] FileSystemPath path)
    {
      if (path == null)
        throw new ArgumentNullException("path");

      try
      {
        if (!path.ExistsFile)
          return null;

        AssemblyNameInfo nameInfo = null;
        path.ReadStream(stream =>
        {
          var reader = AssemblyNameReader.CreateReader(new StreamBinaryReader(stream), path.FullPath);
          if (reader == null)
            return;

          nameInfo = reader.GetAssemblyName();
        });
        return nameInfo;
      }
      catch (Exception e)
      {
        Logger.LogMessage("Exception while reading assembly name of " + path);
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    /// <summary>
    /// Follows the same steps as GetAssemblyName and also reads the MVID. An empty MVID returns
    /// null here instead of letting the AssemblyInfo constructor throw and be logged.
    /// </summary>
    [CanBeNull]
    public static AssemblyInfo GetAssemblyInfo([NotNull] FileSystemPath path)
    {
      if (path == null)
        throw new ArgumentNullException("path");

      try
      {
        if (!path.ExistsFile)
          return null;

        AssemblyInfo info = null;
        path.ReadStream(stream =>
          {
            var reader = CreateReader(new StreamBinaryReader(stream), path.FullPath);
            if (reader == null)
              return;

            var assemblyNameInfo = reader.GetAssemblyName();
            if (assemblyNameInfo == null)
              return;

            var mvid = reader.GetMvid();
            if (mvid == Guid.Empty)
              return;

            info = new AssemblyInfo(assemblyNameInfo, mvid);
          });
        return info;
      }
      catch (Exception e)
      {
        Logger.LogMessage("Exception while reading assembly name, mvid of " + path);
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    /// <summary>
    /// Immutable pairing of a name and an MVID; the constructor checks both, so AssemblyName is
    /// never null and Mvid is never Guid.Empty.
    /// </summary>
    public class AssemblyInfo
    {
      private readonly AssemblyNameInfo myAssemblyName;
      private readonly Guid myMvid;

      public AssemblyInfo([NotNull] AssemblyNameInfo assemblyName, Guid mvid)
      {
        if (assemblyName == null)
          throw new ArgumentNullException("assemblyName");

        if (mvid.Equals(Guid.Empty))
          throw new ArgumentException("empty mvid", "mvid");

        myAssemblyName = assemblyName;
        myMvid = mvid;
      }

      [NotNull]
      public AssemblyNameInfo AssemblyName
      {
        get
        {
          return myAssemblyName;
        }
      }

      public Guid Mvid
      {
        get
        {
          return myMvid;
        }
      }
    }

  }
}
