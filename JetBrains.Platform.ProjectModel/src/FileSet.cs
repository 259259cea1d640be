/*
 * Describes a group of files by a required include pattern, an optional exclude pattern and the
 * build action they get. IsFileMemberOf tests a path against both patterns, and WriteFileSet
 * writes the include pattern and then the exclude pattern.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class FileSet
  {
    [NotNull] private readonly Pattern myIncludePattern;
    [CanBeNull] private readonly Pattern myExcludePattern;
    private readonly BuildAction myBuildAction;

    public FileSet([NotNull] Pattern includePattern, [CanBeNull] Pattern excludePattern, BuildAction buildAction)
    {
      // The object cast makes this a reference check that bypasses any == operator Pattern may
      // define.
      if ((object) includePattern == null) throw new ArgumentNullException("includePattern");
      myIncludePattern = includePattern;
      myExcludePattern = excludePattern;
      myBuildAction = buildAction;
    }

    public BuildAction BuildAction
    {
      get { return myBuildAction; }
    }

    [NotNull]
    public Pattern IncludePattern
    {
      get { return myIncludePattern; }
    }

    [CanBeNull]
    public Pattern ExcludePattern
    {
      get { return myExcludePattern; }
    }

    /// <summary>
    /// A path belongs when it matches the include pattern and either there is no exclude pattern or
    /// the path fails to match it; a path that matches both patterns gives false.
    /// </summary>
    public bool IsFileMemberOf(FileSystemPath path)
    {
      if (myIncludePattern.MatchWith(path))
      {
        if (myExcludePattern == null)
          return true;
        return !myExcludePattern.MatchWith(path);
      }

      return false;
    }


    public override string ToString()
    {
      return string.Format("[IncludePattern: ({0}), ExcludePattern: ({1}), BuildAction: ({2})]", myIncludePattern, myExcludePattern, myBuildAction);
    }

    public void WriteFileSet(BinaryWriter writer)
    {
      Pattern.WritePattern(IncludePattern, writer);
      Pattern.WritePattern(ExcludePattern, writer);
    }
  }
}
