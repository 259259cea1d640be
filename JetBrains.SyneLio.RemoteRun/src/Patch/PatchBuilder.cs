using System;
using System.IO;
using System.Text;

namespace JetBrains.SyneLio.RemoteRun.Patch
{
  /// <summary>
  /// The patch of a personal build as the build server reads it: a sequence of entries, each a kind and its uris as
  /// length-prefixed UTF-8 strings (BinaryWriter's), a file's entry then its content as a 64-bit length and the bytes:
  /// "add-file" uri content, "edit-file" uri content, "add-dir" uri, "delete" uri, "rename-file" from to,
  /// "rename-dir" from to; "end" closes the patch. Uris are written as VcsUri.ToString gives them.
  /// </summary>
  public class PatchBuilder : IPatchBuilder, IDisposable
  {
    public const string AddFileEntry = "add-file";
    public const string EditFileEntry = "edit-file";
    public const string AddDirEntry = "add-dir";
    public const string DeleteEntry = "delete";
    public const string RenameFileEntry = "rename-file";
    public const string RenameDirEntry = "rename-dir";
    public const string EndEntry = "end";

    private readonly BinaryWriter myWriter;

    public PatchBuilder(Stream stream)
    {
      myWriter = new BinaryWriter(stream, Encoding.UTF8);
    }

    public void AddFile(VcsUri uri, string localPath)
    {
      WriteEntry(AddFileEntry, uri);
      WriteContent(localPath);
    }

    public void AddDir(VcsUri uri)
    {
      WriteEntry(AddDirEntry, uri);
    }

    public void EditFile(VcsUri uri, string localPath)
    {
      WriteEntry(EditFileEntry, uri);
      WriteContent(localPath);
    }

    public void Delete(VcsUri uri)
    {
      WriteEntry(DeleteEntry, uri);
    }

    public void RenameFile(VcsUri from, VcsUri to)
    {
      WriteEntry(RenameFileEntry, from);
      myWriter.Write(to.ToString());
    }

    public void RenameDir(VcsUri from, VcsUri to)
    {
      WriteEntry(RenameDirEntry, from);
      myWriter.Write(to.ToString());
    }

    private void WriteEntry(string kind, VcsUri uri)
    {
      myWriter.Write(kind);
      myWriter.Write(uri.ToString());
    }

    private void WriteContent(string localPath)
    {
      byte[] content = File.ReadAllBytes(localPath);
      myWriter.Write((long) content.Length);
      myWriter.Write(content);
    }

    /// <summary>
    /// Closes the patch with its end entry.
    /// </summary>
    public void Dispose()
    {
      myWriter.Write(EndEntry);
      myWriter.Flush();
    }
  }
}
