/*
 * Finds files below a directory by matching include and exclude Ant-style path patterns against
 * one path component at a time during a single recursive walk. The walk reaches the file system
 * only through the nested IFileSystem, IDirectoryEntry and IFileEntry interfaces, and the Real*
 * classes back them with the disk through FileSystemPath. FindFiles first climbs from the given
 * directory up to the top entry and collects the names on the way; those names are put in front of
 * every relative pattern. It then walks down from the top, advancing one AntPatternState per
 * pattern for each name it enters. A file is kept when some include pattern fully matches its path
 * and no exclude pattern does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.DataStructures;

namespace JetBrains.Util
{
  public class DirectoryScanner
  {
    /// <summary>
    /// A directory node as the scanner sees it. The top entry has a null Parent, and that null is
    /// where FindFiles stops climbing.
    /// </summary>
    public interface IDirectoryEntry {
      string Name { get; }
      IDirectoryEntry Parent { get; }
      IDirectoryEntry[] Subdirectories { get; }
      IFileEntry[] Files { get; }
    }

    public interface IFileEntry {
      string Name { get; }
      FileSystemPath Path { get; }
    }
    
    public interface IFileSystem {
      IDirectoryEntry Root { get; }
      bool CaseSensitive { get; }
      bool IsPathAbsolute (string path);
      Wildcard[] ParsePathWithWildcards (string path);
    }

    /// <summary>
    /// Virtual entry that sits above all file system roots. It has an empty name, no parent and no
    /// files, and it lists each root from FileSystemDefinition.GetRoots as a subdirectory.
    /// </summary>
    public class RealRootDirectory : IDirectoryEntry
    {
      #region Implementation of IDirectoryEntry

      public string Name
      {
        get { return ""; }
      }

      public IDirectoryEntry Parent
      {
        get { return null; }
      }

      public IDirectoryEntry[] Subdirectories
      {
        get
        {
          return
            FileSystemDefinition.GetRoots().Select(x => (IDirectoryEntry) new RealDirectoryEntry(x)).ToArray();
        }
      }

      public IFileEntry[] Files
      {
        get { return EmptyArray<IFileEntry>.Instance; }
      }

      public IFileEntry GetFileEntry (string name)
      {
        return null;
      }

      public IDirectoryEntry GetSubdirectory (string name)
      {
        // Only a two-character drive name such as "C:" is accepted. It is turned into "C:\" and
        // returned only if that directory exists; any other name gives null.
        if (name.Length == 2 && name[1] == ':')
        {
          FileSystemPath path = new FileSystemPath (name + "\\");
          if (path.ExistsDirectory)
            return new RealDirectoryEntry(path);
        }
        return null;
      }

      #endregion
    }

    public class RealDirectoryEntry : IDirectoryEntry
    {
      readonly FileSystemPath myPath;

      public RealDirectoryEntry (FileSystemPath path)
      {
        myPath = path;
      }

      public FileSystemPath Path
      {
        get { return myPath; }
      }

      public string Name
      {
        get
        {
          var name = myPath.Name;
          // A drive root's name has three characters, such as "C:\". It is shortened to "C:" so it
          // has the same form that GetSubdirectory on the root entry accepts.
          if (name.Length == 3 && name[1] == ':')
            return name[0] + ":";
          return name;
        }
      }

      public IDirectoryEntry Parent
      {
        get
        {
          // A path with no parent directory is a root, and its parent is the shared
          // RealFileSystem.ROOT entry. That entry has a null Parent, which ends the climb in
          // FindFiles.
          var name = myPath.Directory;
          return name.IsEmpty ? RealFileSystem.ROOT : (IDirectoryEntry)new RealDirectoryEntry (name);
        }
      }

      public IDirectoryEntry[] Subdirectories
      {
        get
        {
          // When a path is too long, the problem is logged and the directory is treated as having
          // no subdirectories, so one deep folder does not abort the whole scan.
          try {
            return myPath.GetChildDirectories ("*", PathSearchFlags.None)
              .Select (x => (IDirectoryEntry) new RealDirectoryEntry (x)).ToArray ();
          } catch (PathTooLongException) {
            Logger.LogMessage(
              "DirectoryScanner: Path is too long to go under " + myPath);
            return EmptyArray<IDirectoryEntry>.Instance;
          }

        }
      }

      public IFileEntry[] Files
      {
        get
        {
          try {
            return myPath.GetChildFiles ("*", PathSearchFlags.None).Select (x => (IFileEntry) new RealFileEntry (x))
              .ToArray ();
          } catch (PathTooLongException) {
            Logger.LogMessage (
              "DirectoryScanner: Path is too long to go under " + myPath);
            return EmptyArray<IFileEntry>.Instance;
          }
        }
      }

      public IFileEntry GetFileEntry (string name)
      {
        var path = myPath.Combine (name);
        return path.ExistsFile ? new RealFileEntry (path) : null;
      }

      public IDirectoryEntry GetSubdirectory (string name)
      {
        var path = myPath.Combine (name);
        return path.ExistsDirectory ? new RealDirectoryEntry(path) : null;
      }
    }

    public class RealFileEntry : IFileEntry
    {
      readonly FileSystemPath myPath;

      public RealFileEntry (FileSystemPath path)
      {
        myPath = path;
      }

      public string Name
      {
        get { return myPath.Name; }
      }

      public FileSystemPath Path
      {
        get { return myPath; }
      }
    }

    public class RealFileSystem : IFileSystem
    {
      /// <summary>
      /// One shared top entry. It is returned as Root and as the parent of every drive-level
      /// RealDirectoryEntry.
      /// </summary>
      public static readonly IDirectoryEntry ROOT = new RealRootDirectory ();

      #region Implementation of IFileSystem

      public IDirectoryEntry Root
      {
        get { return ROOT; }
      }

      public bool CaseSensitive
      {
        // Always reports case-insensitive. FindFiles uses its own caseSensitive argument for the
        // patterns and the prefix, not this value.
        get { return false; }
      }

      public bool IsPathAbsolute (string path)
      {
        return System.IO.Path.IsPathRooted(path);
      }

      public Wildcard[] ParsePathWithWildcards (string path)
      {
        return AntPatternUtil.ParsePattern (path, CaseSensitive);
      }

      #endregion
    }

    /// <summary>
    /// Patterns are kept as raw strings and parsed again on every FindFiles call. The setters
    /// replace the whole list.
    /// </summary>
    IList<string> myIncludePatterns = new List<string>();
    IList<string> myExcludePatterns = new List<string>();

    public IList<string> IncludePatterns
    {
      get { return myIncludePatterns; }
      set { myIncludePatterns = value; }
    }

    public IList<string> ExcludePatterns
    {
      get { return myExcludePatterns; }
      set { myExcludePatterns = value; }
    }
    
    /// <summary>
    /// An absolute pattern is parsed as it is. A relative pattern gets the root's component
    /// wildcards in front, so every pattern is matched starting from the top entry; for example,
    /// root C:\src and pattern *.cs give C:, src and then the wildcards of *.cs. Any parse error is
    /// rethrown as an ArgumentException that names the pattern.
    /// </summary>
    static Wildcard[] ParsePattern (IFileSystem fs, IEnumerable<Wildcard> rootPrefix, bool caseSensitive, string pattern) {
      try {
        var pat = AntPatternUtil.ParsePattern (pattern, caseSensitive);
        if (fs.IsPathAbsolute (pattern)) return pat;
        return rootPrefix.Concat(pat).ToArray();
      } catch (Exception e) {
        throw new ArgumentException (
          string.Format ("Failed to parse file system path pattern {0}. Error: {1}",
            StringUtil.QuoteIfNeeded (pattern), e.Message), e);
      }
    }

    public ImmutableArray<FileSystemPath> FindFiles (IFileSystem fs, IDirectoryEntry root, bool caseSensitive)
    {
      List<Wildcard> wildcardPrefix = new List<Wildcard>();
      // Climb to the entry with no parent and record each name on the way. The list comes out
      // innermost first, so it is reversed to run from the top down; for example, C:\src\app gives
      // app, src, C: and then C:, src, app.
      while (root.Parent != null)
      {
        wildcardPrefix.Add(new Wildcard (root.Name, caseSensitive));
        root = root.Parent;
      }
      wildcardPrefix.Reverse();
      var result = new List<FileSystemPath>();
      // Each include and exclude pattern gets its own AntPatternState, and all of them start at
      // the top entry that root now points to.
      FindFilesRec(
        root, 
        result, 
        myIncludePatterns
          .Select (x => new AntPatternState (ParsePattern (fs, wildcardPrefix, caseSensitive, x))).ToArray(), 
        myExcludePatterns
          .Select (x => new AntPatternState (ParsePattern (fs, wildcardPrefix, caseSensitive, x))).ToArray ()
      );
      return ((ICollection<FileSystemPath>) result).ToImmutableArray();
    }

    /// <summary>
    /// Convenience overload that scans the real disk from the given path.
    /// </summary>
    public ImmutableArray<FileSystemPath> FindFiles (FileSystemPath root, bool caseSensitive) {
      return FindFiles (new RealFileSystem(), new RealDirectoryEntry (root), caseSensitive);
    }

    static bool Any (AntPatternState[] state, string component, Predicate<AntPatternState.MatchResult> predicate, out AntPatternState[] newState)
    {
      // Every state is advanced by the component even after a match is found, so newState is
      // complete for the recursion. The result is true when the match of at least one pattern
      // satisfies the predicate, and false for an empty array.
      newState = new AntPatternState[state.Length];
      bool result = false;
      for (int i = 0; i < state.Length; i++) {
        AntPatternState.MatchResult match;
        newState [i] = state [i].Enter (component, out match);
        if (predicate (match)) result = true;
      }
      return result;
    }

    static void FindFilesRec(IDirectoryEntry directory, IList<FileSystemPath> result,
      AntPatternState[] includeState, AntPatternState[] excludeState) {
      AntPatternState[] newIncludeState, newExcludeState; 
      // A file needs a full YES from some include pattern and no YES from any exclude pattern.
      // With no include patterns, no file is found.
      foreach (var file in directory.Files)
        if (Any (includeState, file.Name, x => x == AntPatternState.MatchResult.YES, out newIncludeState))
          if (!Any (excludeState, file.Name, x => x == AntPatternState.MatchResult.YES, out newIncludeState))
            result.Add(file.Path);
      foreach (var subdir in directory.Subdirectories) {
        var subdirName = subdir.Name;
        // A directory is entered while any include pattern is not ruled out (any result but NO),
        // because deeper names may still match. It is skipped when an exclude pattern fully
        // matches the directory itself, which prunes its whole subtree.
        if (Any (includeState, subdirName, x => x != AntPatternState.MatchResult.NO, out newIncludeState))
          if (!Any (excludeState, subdirName, x => x == AntPatternState.MatchResult.YES, out newExcludeState))
            FindFilesRec (subdir, result, newIncludeState, newExcludeState);
      }
    }
  }
}
