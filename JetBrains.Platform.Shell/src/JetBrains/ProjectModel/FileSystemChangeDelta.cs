/*
 * Represents one node in a tree of file system changes: a change type, the path before and after,
 * and child deltas. Lookups walk the tree by path prefix. Dumps print the tree as indented text,
 * filtered to the part below a given prefix.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class FileSystemChangeDelta
  {
    private readonly IList<FileSystemChangeDelta> myChildrenDeltas;
    private readonly FileSystemChangeType myChangeType;
    private readonly FileSystemPath myOldPath;
    private readonly FileSystemPath myNewPath;

    public FileSystemChangeDelta(IList<FileSystemChangeDelta> childrenDeltas, FileSystemChangeType changeType, FileSystemPath oldPath, FileSystemPath newPath)
    {
      myChildrenDeltas = childrenDeltas;
      myChangeType = changeType;
      myOldPath = oldPath;
      myNewPath = newPath;
    }

    /// <summary>
    /// Returns this node when either path matches exactly. Otherwise it descends into the first
    /// child whose old or new path is a prefix of the query, and that child's answer is final, even
    /// when it is null, because later children are not tried.
    /// </summary>
    public FileSystemChangeDelta FindChangeDelta(FileSystemPath path)
    {
      if (path == myOldPath || path == myNewPath) return this;

      foreach (var child in myChildrenDeltas)
      {
        if (child.OldPath.IsPrefixOf(path) || child.NewPath.IsPrefixOf(path))
          return child.FindChangeDelta(path);
      }

      return null;
    }

    public override string ToString()
    {
      return "OldPath:{0} NewPath:{1} ChangeType:{2}".FormatEx(OldPath, NewPath, ChangeType);
    }

    public IList<FileSystemChangeDelta> GetChildren()
    {
      return myChildrenDeltas;
    }

    public FileSystemChangeType ChangeType { get { return myChangeType; }}
    public FileSystemPath OldPath { get { return myOldPath; } }
    public FileSystemPath NewPath { get { return myNewPath; } }

    public void Accept(IFileSystemChangeDeltaVisitor visitor)
    {
      visitor.Visit(this);
    }

    private void DumpInternal(FileSystemPath prefix, TextWriter writer, int level)
    {
      // && binds tighter than ||, so an empty prefix logs every node. With a non-empty prefix, a
      // node is logged only when the prefix lies above one of its paths without being equal to
      // either.
      var shouldLog = prefix.IsNullOrEmpty() || (prefix.IsPrefixOf(OldPath) || prefix.IsPrefixOf(NewPath)) && prefix != OldPath && prefix != NewPath;

      if (shouldLog)
      {
        writer.Write(new string(' ', level*2));
        writer.WriteLine("Type:{0} OldPath:{1} NewPath:{2}".FormatEx(myChangeType, myOldPath.Name, myNewPath.Name));
      }

      // Children are visited sorted by old full path, and the indent grows only below nodes that
      // were logged. For example, if the prefix equals a node's old path, that node is skipped and
      // its children under the prefix print at level 0.
      foreach (var childDelta in myChildrenDeltas.OrderBy(d => d.OldPath.FullPath))
        childDelta.DumpInternal(prefix, writer, level + (shouldLog ? 1 : 0));
    }

    public void Dump(FileSystemPath prefix, TextWriter writer)
    {
      DumpInternal(prefix, writer, 0);
    }

    public string Dump(FileSystemPath prefix)
    {
      var writer = new StringWriter();
      Dump(prefix, writer);
      return writer.ToString();
    }
  }
}
