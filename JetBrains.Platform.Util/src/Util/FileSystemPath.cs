/*
 * Wraps one normalized path string, plus an upper-invariant copy that makes equality, hashing and
 * prefix tests case-insensitive, and performs file-system work through direct kernel32 calls
 * instead of System.IO. New instances come from FileSystemPathParser normalization or are cut from
 * an existing instance by slicing FullPath and UpperCanonicalPath at the same indices. Native
 * calls other than Unblock pass FileAccessPath, which adds a long-path prefix once a path passes
 * 240 characters. Failed calls are turned into .NET exceptions by ThrowByLastError, which reads
 * the last Win32 error and so has to follow the failing call. Name, NameWithoutExtension and the
 * hash code are computed lazily and cached in fields that serialization skips.
 */
namespace JetBrains.Util
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Windows.Markup;

  using JetBrains.Annotations;
  using JetBrains.Interop.WinApi;
  using JetBrains.Interop.WinApi.Declarations.Constants;
  using JetBrains.Interop.WinApi.Declarations.Structures;
  using JetBrains.Interop.WinApi.Wrappers;
  using JetBrains.Reflection;
  
  using Microsoft.Win32.SafeHandles;

  /// <summary>
  /// Represents canonical filesystem path. Paths are case-insensitive.
  /// </summary>
  [Serializable, TypeConverter(typeof(FileSystemPathConverter))]
  [ValueSerializer(typeof(FileSystemPathSerializer))]
  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    /// <summary>
    /// Hash of UpperCanonicalPath, filled on the first GetHashCode call. Serialization skips it, so
    /// it is recomputed after deserialization.
    /// </summary>
    [NonSerialized] private int? myHashCode;
    /// <summary>
    /// Lazily computed Name cache. It is volatile because Name reads it outside the lock in a
    /// double-checked pattern; CombineWithShortName presets it.
    /// </summary>
    [NonSerialized] private volatile string myName;
    /// <summary>
    /// Lazily computed NameWithoutExtension cache, filled the same way as myName under a lock on
    /// this instance.
    /// </summary>
    [NonSerialized] private volatile string myNameWithoutExtension;

    /// <summary>Empty filesystem path</summary>
    [NotNull] public static readonly FileSystemPath Empty = new FileSystemPath(string.Empty, true);

    /// <summary>Missing filesystem <c>UTC</c> last modification datetime, <c>Jan 1, 1601</c></summary>
    public static readonly DateTime NonexistentFileDateTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Length threshold for FileAccessPath: paths of at most this many characters go to Win32
    /// unchanged, and longer ones get a long-path prefix.
    /// </summary>
    private const int OldMaxPath = 240;
    /// <summary>
    /// Prefix added to long absolute local paths, e.g. C:\... becomes \\?\C:\...
    /// </summary>
    public const string LongPathPrefix = @"\\?\";
    /// <summary>
    /// Replaces the two leading separators of a long UNC path, so \\server\share\x becomes
    /// \\?\UNC\server\share\x.
    /// </summary>
    public const string LongUncPathPrefix = @"\\?\UNC\";

    /// <summary>
    /// Normalized path in its original case; it is used for display, string conversion and as the
    /// source of every substring returned to callers.
    /// </summary>
    [NotNull] public readonly string FullPath;
    /// <summary>
    /// Upper-invariant copy of FullPath. Equality, hashing and prefix/suffix tests compare it
    /// ordinally, which makes them case-insensitive. Derived paths cut both strings at the same
    /// indices.
    /// </summary>
    [NotNull] public readonly string UpperCanonicalPath;

    /// <summary>
    /// Opens a <see cref="FileStream"/> with the same semantic as
    /// <see cref="System.IO.File.Open(string,FileMode)"/> method.
    /// </summary>
    public FileStream OpenStream(FileMode mode)
    {
      // Append gets write-only access, as in File.Open; other modes request read and write, and
      // sharing defaults to read.
      return OpenStream(mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.Read);
    }

    /// <summary>
    /// Opens a <see cref="FileStream"/> with the same semantic as
    /// <see cref="System.IO.File.Open(string,FileMode,FileAccess,FileShare)"/> method.
    /// </summary>
    public unsafe FileStream OpenStream(FileMode fileMode, FileAccess fileAccess, FileShare fileShare = FileShare.Read)
    {
      // Maps the .NET enums onto Win32 values; unsupported values throw
      // ArgumentOutOfRangeException before any file is touched.
      var accessRights = BuildAccessRights(fileAccess);
      var creationDisposition = BuildCreationDisposition(fileMode);
      var isAppend = fileMode == FileMode.Append;

      // Uses FileAccessPath so paths past the length threshold still open; the share mode is
      // passed through as given.
      var handle = Kernel32Dll.CreateFileW(FileAccessPath, accessRights, fileShare, null, creationDisposition,
        FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

      // ThrowByLastError always throws, so an invalid handle never reaches FileStream.
      if (handle.IsInvalid)
        ThrowByLastError(FullPath);

      // The FileStream takes ownership of the handle, and disposing the stream closes it.
      var fileStream = new FileStream(handle, fileAccess);

      if (isAppend)
      {
        // Append is opened as OPEN_ALWAYS, so the position is moved to the end here before any
        // write.
        var endPosition = fileStream.Seek(0, SeekOrigin.End);
        // FileStream keeps its own append start; setting it to the end position makes seeks or
        // writes before the original end fail, as File.Open in Append mode does. The field is
        // private and set by name, so this step depends on the FileStream implementation in use (Mono's names it
        // append_startpos).
        ReflectionExtensions.SetDynamicFieldOrProperty(fileStream, Type.GetType("Mono.Runtime") != null ? "append_startpos" : "_appendStart", endPosition);
      }

      return fileStream;
    }

    /// <exception cref="DirectoryNotFoundException">Parent directory is not found.</exception>
    /// <exception cref="FileNotFoundException">File or directory is not found.</exception>
    /// <exception cref="UnauthorizedAccessException">Access is denied.</exception>
    /// <exception cref="IOException">Other Win32 error.</exception>
    public IEnumerable<FileSystemPath> GetDirectoryEntries(string mask, bool files)
    {
      // One buffer is filled by FindFirstFileW and then overwritten by each FindNextFileW call
      // with the next entry.
      var findFileData = new WIN32_FIND_DATA();
      // The mask follows a single separator, e.g. C:\src with *.cs searches C:\src\*.cs. The using
      // block closes the search handle on every return and throw.
      using (var findFileHandle = Kernel32Dll.FindFirstFileW(CombinePathAndMask(FileAccessPath, mask), findFileData))
      {
        if (findFileHandle.IsInvalid) // order is important: we should always call close handle (in using above)
        {
          var lastError = (WinError)Marshal.GetLastWin32Error();
          // A missing directory or a mask with no matches yields an empty list rather than an
          // exception.
          if (lastError is WinError.ERROR_FILE_NOT_FOUND or WinError.ERROR_PATH_NOT_FOUND)
            return EmptyList<FileSystemPath>.InstanceList;

          ThrowByLastError(FileAccessPath);
        }

        // Results are collected eagerly, so the whole listing is read before the method returns.
        var results = new List<FileSystemPath>();
        // The first entry comes from FindFirstFileW, so the body handles it before FindNextFileW
        // is called.
        do
        {
          // Skips the current-directory and parent-directory entries that Win32 enumeration
          // reports.
          if (findFileData.cFileName != "." && findFileData.cFileName != "..")
          {
            var isDirectory = (findFileData.dwFileAttributes & (uint) FileAttributes.Directory) != 0;
            // With files true only non-directory entries are kept, otherwise only directories;
            // each kept name is combined with this path.
            if (isDirectory && !files || !isDirectory && files)
              results.Add(Combine(findFileData.cFileName));
          }

          if (Kernel32Dll.FindNextFileW(findFileHandle, findFileData))
            continue;

          // Running out of entries is the normal end of the loop; any other FindNextFileW error
          // throws.
          if(Marshal.GetLastWin32Error() == (int) WinError.ERROR_NO_MORE_FILES)
            break;

          ThrowByLastError("FindNextFile: " + FileAccessPath);
        } while (true);

        return results;
      }
    }

    /// <summary>
    /// Moves the file to specified location and/or changes its name.
    /// </summary>
    /// <param name="destinationFilePath">Destination file.</param>
    /// <exception cref="ArgumentNullException"><paramref name="destinationFilePath"/> cannot be null.</exception>
    public void Move([NotNull] FileSystemPath destinationFilePath)
    {
      if (destinationFilePath == null)
        throw new ArgumentNullException(nameof(destinationFilePath));

      // MoveFileW moves files or directories and fails when the destination already exists; the
      // exception message names both paths.
      if (!Kernel32Dll.MoveFileW(FileAccessPath, destinationFilePath.FileAccessPath))
      {
        ThrowByLastError(FullPath + " -> " + destinationFilePath.FullPath);
      }
    }

    public void CopyFile([NotNull] FileSystemPath destinationFilePath, bool overwrite)
    {
      if (destinationFilePath == null)
        throw new ArgumentNullException(nameof(destinationFilePath));

      // The third argument of CopyFileW means fail-if-exists, so it is the negation of overwrite.
      if (!Kernel32Dll.CopyFileW(FileAccessPath, destinationFilePath.FileAccessPath, !overwrite))
      {
        ThrowByLastError(FullPath + " -> " + destinationFilePath.FullPath);
      }
    }

    /// <exception cref="IOException">Path is empty</exception>
    /// <exception cref="IOException">File or directory with specified path already exists.</exception>
    /// <exception cref="IOException">Several directories are not found and cannot be created.</exception>
    /// <exception cref="UnauthorizedAccessException">Access is denied.</exception>
    /// <exception cref="PathTooLongException">Path is too long.</exception>
    /// <exception cref="ArgumentNullException">Path is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">Path contains invalid characters.</exception>
    public FileSystemPath CreateDirectory()
    {
      // Fast path: a single CreateDirectoryW call succeeds when the parent already exists.
      if (Kernel32Dll.CreateDirectoryW(FileAccessPath, IntPtr.Zero))
        return this;

      var lastError = (WinError)Marshal.GetLastWin32Error();
      if (lastError == WinError.ERROR_PATH_NOT_FOUND)
      {
        // Directory.CreateDirectory handles PARENT missing case
        var parent = Directory;
        // A path with no parent, or whose parent is itself, cannot recurse any further, so the
        // original error is thrown.
        if (parent.IsEmpty || parent == this)
          ThrowByLastError(FullPath);
        else
        {
          // This call does not throw if 'parent' already exists
          parent.CreateDirectory();
          // Retries once after the parent chain exists. For C:\x\y with C:\x missing, the
          // recursive call creates C:\x and this call creates y.
          if (Kernel32Dll.CreateDirectoryW(FileAccessPath, IntPtr.Zero))
            return this;
          ThrowByLastError(FullPath);
        }
      }
      else if (lastError == WinError.ERROR_ALREADY_EXISTS)
      {
        // Directory.CreateDirectory just checks the directory stays untouched
        if (ExistsDirectory)
          return this;
        // Reached when the existing entry is a file, so the name is taken by something that is not
        // a directory.
        ThrowByLastError(FullPath);
      }
      else
      {
        // Other errors, such as access denied, are mapped to exceptions by ThrowByLastError.
        ThrowByLastError(FullPath);
      }
      return this;
    }

    /// <exception cref="UnauthorizedAccessException">Access is denied.</exception>
    /// <exception cref="UnauthorizedAccessException">Read-only file or directory</exception>
    public void DeleteFile()
    {
      // DeleteFileW removes files only. A missing file or a missing parent is treated as already
      // deleted.
      if (!Kernel32Dll.DeleteFileW(FileAccessPath))
      {
        var lastError = (WinError)Marshal.GetLastWin32Error();
        if (lastError is WinError.ERROR_FILE_NOT_FOUND or WinError.ERROR_PATH_NOT_FOUND)
          return;

        ThrowByLastError(FullPath);
      }
    }

    /// <summary>
    /// Un-blocks (unmarks) a downloading file, on Windows XP SP2 and above this prevents Internet Explorer from asking a user 
    /// whether to run or save downloaded files.
    /// </summary>
    /// <returns><c>True</c> if file is unblocked and <c>False</c> otherwise.</returns>
    /// <remarks>This functionality is available on NT OS only since Windows XP SP2.</remarks>
    public bool Unblock()
    {
      // Deletes the alternate data stream that carries the download zone mark and returns the
      // DeleteFile result, which is also false when no such stream exists.
      return Kernel32Dll.DeleteFile(FullPath + ":Zone.Identifier:$DATA");
    }

    /// <summary>
    /// For callers that may hold a directory path: instead of throwing for a directory, it sets
    /// isDirectory to true so the caller can remove the entry as a directory.
    /// </summary>
    internal void DeleteFile(out bool isDirectory)
    {
      isDirectory = false;
      if (!Kernel32Dll.DeleteFileW(FileAccessPath))
      {
        // order is important because ERROR_ACCESS_DENIED may be raised for both scenarios
        var lastError = (WinError)Marshal.GetLastWin32Error();

        if (lastError is WinError.ERROR_FILE_NOT_FOUND or WinError.ERROR_PATH_NOT_FOUND)
          return;

        // DeleteFileW on a directory fails with access denied. The existence check tells that case
        // apart from a protected file, which still throws.
        if (lastError == WinError.ERROR_ACCESS_DENIED && ExistsDirectory)
        {
          isDirectory = true;
          return;
        }
        ThrowByLastError(FullPath);
      }
    }

    public void DeleteDirectoryNonRecursive()
    {
      // RemoveDirectoryW removes only empty directories. A non-empty one fails and surfaces as an
      // IOException through ThrowByLastError, while a missing one is ignored.
      if (!Kernel32Dll.RemoveDirectoryW(FileAccessPath))
      {
        var lastError = (WinError)Marshal.GetLastWin32Error();

        if (lastError is WinError.ERROR_FILE_NOT_FOUND or WinError.ERROR_PATH_NOT_FOUND)
          return;

        ThrowByLastError(FullPath);
      }
    }

    public void SetAttributes(FileAttributes fileAttributes)
    {
      // FileAttributes values are cast through int to the uint flags that Win32 expects.
      if (!Kernel32Dll.SetFileAttributesW(FileAccessPath, (uint) (int) fileAttributes))
        ThrowByLastError(FullPath);
    }

    public FileAttributes GetAttributes()
    {
      var attributes = Kernel32Dll.GetFileAttributesW(FileAccessPath);
      // uint.MaxValue is the Win32 invalid-attributes result that signals failure.
      if (attributes == uint.MaxValue)
        ThrowByLastError(FullPath);
      return (FileAttributes) (int) attributes;
    }

    public long GetFileLength()
    {
      var dataOut = new WIN32_FILE_ATTRIBUTE_DATA();
      if (!Kernel32Dll.GetFileAttributesExW(FileAccessPath, GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, ref dataOut))
        ThrowByLastError(FullPath);
      // Joins the two 32-bit halves of the size; e.g. high 1 and low 5 give 4294967301 bytes.
      return ((long) dataOut.nFileSizeHigh << 32) | dataOut.nFileSizeLow;
    }

    /// <summary>
    /// Expands 8.3 short names through GetLongPathName. When the buffer is too small the API
    /// returns the size it needs, so the call is repeated with a larger buffer. A zero result from
    /// either call returns this path unchanged. The output goes through TryParse, so an unparseable
    /// result becomes Empty.
    /// </summary>
    public FileSystemPath GetLongPath()
    {
      var accessPath = FileAccessPath;
      var buffer = new StringBuilder(accessPath.Length + 1);
      var length = Kernel32Dll.GetLongPathName(accessPath, buffer, (uint) accessPath.Length);
      if (length == 0)
        return this;
      if (length > accessPath.Length)
      {
        buffer.Capacity = (int) length + 1;
        if (Kernel32Dll.GetLongPathName(accessPath, buffer, length) == 0)
          return this;
      }
      return TryParse(buffer.ToString());
    }

    /// <summary>
    /// Same two-call pattern as GetLongPath, but converts to 8.3 short names with GetShortPathName.
    /// </summary>
    public FileSystemPath GetShortPath()
    {
      var accessPath = FileAccessPath;
      var buffer = new StringBuilder(accessPath.Length + 1);
      var length = Kernel32Dll.GetShortPathName(accessPath, buffer, (uint) accessPath.Length);
      if (length == 0)
        return this;
      if (length > accessPath.Length)
      {
        buffer.Capacity = (int) length + 1;
        if (Kernel32Dll.GetShortPathName(accessPath, buffer, length) == 0)
          return this;
      }
      return TryParse(buffer.ToString());
    }

    /// <summary>
    /// Joins a directory path and a search mask with exactly one separator. The path must be
    /// non-empty because its last character is read.
    /// </summary>
    private static string CombinePathAndMask(string path, string mask)
    {
      if (path[path.Length - 1] == FileSystemDefinition.DirectorySeparatorChar)
        return path + mask;
      return path + FileSystemDefinition.DirectorySeparatorChar + mask;
    }

    /// <summary>
    /// Append opens like OpenOrCreate; OpenStream moves to the end after the handle is open.
    /// </summary>
    private static CreationDisposition BuildCreationDisposition(FileMode fileMode)
    {
      return fileMode switch
      {
        FileMode.CreateNew => CreationDisposition.CREATE_NEW,
        FileMode.Create => CreationDisposition.CREATE_ALWAYS,
        FileMode.Open => CreationDisposition.OPEN_EXISTING,
        FileMode.OpenOrCreate => CreationDisposition.OPEN_ALWAYS,
        FileMode.Truncate => CreationDisposition.TRUNCATE_EXISTING, 
        FileMode.Append => CreationDisposition.OPEN_ALWAYS,
        _ => throw new ArgumentOutOfRangeException(nameof(fileMode))
      };
    }

    /// <summary>
    /// ReadWrite combines both generic rights flags.
    /// </summary>
    private static AccessRights BuildAccessRights(FileAccess fileAccess)
    {
      return fileAccess switch
      {
        FileAccess.Read => AccessRights.GENERIC_READ,
        FileAccess.Write => AccessRights.GENERIC_WRITE,
        FileAccess.ReadWrite => AccessRights.GENERIC_READ | AccessRights.GENERIC_WRITE,
        _ => throw new ArgumentOutOfRangeException(nameof(fileAccess))
      };
    }

    /// <summary>
    /// Converts the thread's last Win32 error into the matching .NET exception and always throws,
    /// with moniker as the path or description in the message. It must run before another native
    /// call can replace that error code. ERROR_NOT_READY, as for a drive without media, is reported
    /// like a missing directory. Unmapped errors become an IOException wrapping a Win32Exception.
    /// </summary>
    private static void ThrowByLastError(string moniker)
    {
      var lastError = (WinError)Marshal.GetLastWin32Error();
      if (lastError == WinError.ERROR_FILE_NOT_FOUND)
        throw new FileNotFoundException("File is not found", moniker);
      if (lastError == WinError.ERROR_ACCESS_DENIED)
        throw new UnauthorizedAccessException("Access denied to " + StringUtil.QuoteIfNeeded(moniker));
      if (lastError == WinError.ERROR_PATH_NOT_FOUND)
        throw new DirectoryNotFoundException("Directory is not found: " + StringUtil.QuoteIfNeeded(moniker));
      if (lastError == WinError.ERROR_NOT_READY)
        throw new DirectoryNotFoundException("Directory is not found: " + StringUtil.QuoteIfNeeded(moniker));
      throw new IOException(moniker, new Win32Exception((int) lastError));
    }

    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <c>null</c>.</exception>
    /// <exception cref="InvalidPathException">Path is not correct.</exception>
    public FileSystemPath([Localizable(false), NotNull] string path) : this(path, false)
    {
    }

    /// <summary>
    /// With isPathAlreadyCanonical true the string is stored as given, which lets Empty and
    /// CreateByCanonicalPath skip normalization. Otherwise the string goes through
    /// FileSystemPathParser.
    /// </summary>
    private FileSystemPath([NotNull] string path, bool isPathAlreadyCanonical)
    {
      FullPath = isPathAlreadyCanonical ? path : GetCanonicalPath(path);
      UpperCanonicalPath = FullPath.ToUpperInvariant();
    }

    /// <summary>
    /// Stores both forms as given, with no normalizing or uppercasing. It is used for paths cut
    /// from an existing instance, where the caller supplies matching substrings of both strings.
    /// </summary>
    private FileSystemPath([NotNull] string fullPath, [NotNull] string upperCanonicalPath)
    {
      FullPath = fullPath;
      UpperCanonicalPath = upperCanonicalPath;
    }

    /// <summary>
    /// Gets directory that contains this file/directory, <see cref="Empty"/> if there is no such directory.
    /// </summary>
    public FileSystemPath Directory
    {
      [NotNull]
      get
      {
        if (IsEmpty)
          return Empty;

        // The search ignores a separator in the last position, so a root such as C:\ gives -1 and
        // has no parent.
        var index = GetLastSeparatorPosition();
        if (index < 0)
          return Empty;

        // Keeps the separator after a drive letter, so the parent of C:\a is C:\ and not C:.
        // C:\a\b gives C:\a, and a relative a gives Empty.
        if (index > 1 && FullPath[index - 1] == FileSystemDefinition.VolumeSeparatorChar)
          index += 1;
        // Under Mono on Unix the parent of /a is the root /, as that of C:\a is C:\.
        if (index == 0 && FullPath.Length > 1 && FileSystemDefinition.DirectorySeparatorChar == '/')
          index = 1;

        // Cuts FullPath and UpperCanonicalPath at the same index, which avoids normalizing a
        // second time.
        return new FileSystemPath(FullPath.Substring(0, index), UpperCanonicalPath.Substring(0, index));
      }
    }

    /// <summary>
    /// Result of Exists, with explicit numeric values.
    /// </summary>
    public enum Existence : int
    {
      Missing = 0,
      File = 1,
      Directory = 2,
    }

    /// <summary>
    /// Makes one GetFileAttributesW call. Any failure, including access denied, counts as Missing,
    /// and Empty returns Missing without a native call.
    /// </summary>
    public Existence Exists
    {
      get
      {
        if (IsEmpty)
          return Existence.Missing;
        var attributes = Kernel32Dll.GetFileAttributesW(FileAccessPath);
        if (attributes == uint.MaxValue)
          return Existence.Missing;
        return (attributes & (uint) FileAttributes.Directory) == 0 ? Existence.File : Existence.Directory;
      }
    }

    /// <summary>
    /// Returns null when the entry or its parent is missing and throws for other failures. The
    /// times arrive as 64-bit FILETIME values (100-nanosecond ticks since 1601 UTC) split into two
    /// halves and are converted with DateTime.FromFileTimeUtc.
    /// </summary>
    [CanBeNull]
    public FileSystemEntryInfo Info
    {
      get
      {
        var dataOut = new WIN32_FILE_ATTRIBUTE_DATA();

        if (!Kernel32Dll.GetFileAttributesExW(FileAccessPath, GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, ref dataOut))
        {
          var lastError = (WinError)Marshal.GetLastWin32Error();

          if (lastError is WinError.ERROR_PATH_NOT_FOUND or WinError.ERROR_FILE_NOT_FOUND)
            return null;

          ThrowByLastError(FullPath);
        }

        var lastWriteTime = ((long) dataOut.ftLastWriteTimeHigh << 32) | dataOut.ftLastWriteTimeLow;
        var lastAccessTime = ((long) dataOut.ftLastAccessTimeHigh << 32) | dataOut.ftLastAccessTimeLow;
        var creationTime = ((long) dataOut.ftCreationTimeHigh << 32) | dataOut.ftCreationTimeLow;
        var attributes = (FileAttributes) (int) dataOut.dwFileAttributes;
        var sizeInBytes = ((long) dataOut.nFileSizeHigh << 32) | dataOut.nFileSizeLow;
        return new FileSystemEntryInfo(this, attributes, DateTime.FromFileTimeUtc(lastWriteTime),
          DateTime.FromFileTimeUtc(lastAccessTime), DateTime.FromFileTimeUtc(creationTime), sizeInBytes);
      }
    }

    /// <summary>
    /// Each of these properties makes a fresh native query; nothing is cached.
    /// </summary>
    public bool ExistsDirectory => Exists == Existence.Directory;

    public bool ExistsFile => Exists == Existence.File;

    /// <summary>Gets extension without initial dot, <see cref="string.Empty"/> if file has no extension.</summary>
    [NotNull]
    public string ExtensionNoDot
    {
      get
      {
        string name = Name;
        int i = name.LastIndexOf(FileSystemPathParser.DOT);
        // A trailing dot counts as no extension: a.txt gives txt, while a. and a both give an
        // empty string.
        return i < 0 || i >= name.Length - 1 ? "" : name.Substring(i + 1);
      }
    }

    /// <summary>Gets extension with initial dot, "<c>.</c>" if file has no extension.</summary>
    [NotNull]
    public string ExtensionWithDot
    {
      get
      {
        string name = Name;
        int i = name.LastIndexOf(FileSystemPathParser.DOT);
        // Both a and a. yield the lone dot, and a.txt yields .txt. ChangeExtension reads a length
        // of 1 as no extension.
        return i < 0 ? "." : name.Substring(i);
      }
    }

    /// <summary>
    /// Gets or sets last modification date of file or directory.
    /// </summary>
    /// <exception cref="FileNotFoundException">File or directory is not found.</exception>
    /// <exception cref="UnauthorizedAccessException">Access is denied.</exception>
    public unsafe DateTime FileModificationTimeUtc
    {
      get
      {
        var dataOut = new WIN32_FILE_ATTRIBUTE_DATA();
        // Throws on any failure, including a missing file, unlike Info, which returns null.
        if (!Kernel32Dll.GetFileAttributesExW(FileAccessPath, GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, ref dataOut))
          ThrowByLastError(FullPath);

        var lastWriteTime = ((long) dataOut.ftLastWriteTimeHigh << 32) | dataOut.ftLastWriteTimeLow;
        return DateTime.FromFileTimeUtc(lastWriteTime);
      }
      set
      {
        // ToFileTimeUtc converts to 100-nanosecond ticks since 1601 and throws
        // ArgumentOutOfRangeException for earlier dates.
        var dateUtc = value.ToFileTimeUtc();

        // Full sharing lets the timestamp change while other handles keep the file open; using
        // disposes the handle when the setter exits.
        using var handle = Kernel32Dll.CreateFileW(FileAccessPath, AccessRights.GENERIC_WRITE,
          FileShareFlags.FILE_SHARE_READ | FileShareFlags.FILE_SHARE_WRITE | FileShareFlags.FILE_SHARE_DELETE, null,
          CreationDisposition.OPEN_EXISTING, FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        if (handle.IsInvalid)
          ThrowByLastError(FullPath);

        var time = new FILE_TIME(dateUtc);

        // Null creation and access times leave those values unchanged, so only the last write time
        // is set.
        if(!Kernel32Dll.SetFileTime(handle, null, null, &time))
          ThrowByLastError(FullPath);
      }
    }

    /// <summary>Gets string of current path until first directory separator, or path if there is no such separator.</summary>
    [NotNull]
    public string FirstComponent
    {
      get
      {
        var nIndex = FullPath.IndexOf(FileSystemDefinition.DirectorySeparatorChar);
        // E.g. C:\a\b gives C:, and a path with no separator returns itself.
        return nIndex >= 0 ? FullPath.Substring(0, nIndex) : FullPath;
      }
    }

    /// <summary>Gets path string suitable for low-level Win32 API calls (like Kernel32Dll.CreateFile).</summary>
    /// <remarks>Result cannot be passed to .NET Framework API.</remarks>
    public string FileAccessPath
    {
      get
      {
        // Short paths go to Win32 unchanged. Below this point the length exceeds 240, so reading
        // FullPath[1] and FullPath[2] stays in range.
        if (FullPath.Length <= OldMaxPath)
          return FullPath;
        if (FullPath[0] == FileSystemDefinition.DirectorySeparatorChar
            && FullPath[1] == FileSystemDefinition.DirectorySeparatorChar)
        {
          // Already carries a \\? prefix, so it is returned unchanged.
          if (FullPath[2] == '?')
            return FullPath;
          return LongUncPathPrefix + FullPath.Substring(2);
        }
        if (IsAbsolute)
          return LongPathPrefix + FullPath;

        // The \\?\ form accepts only full paths, so a long relative path is resolved against the
        // current directory, with a separator added unless that directory already ends with one.
        var currentDirectory = Environment.CurrentDirectory;
        var separator = currentDirectory[currentDirectory.Length - 1] == FileSystemDefinition.DirectorySeparatorChar
          ? (string) null
          : FileSystemDefinition.DirectorySeparatorString;
        return LongPathPrefix + currentDirectory + separator + FullPath;
      }
    }

    public bool IsAbsolute
    {
      get
      {
        // Paths under three characters are never absolute, so C: is relative. UNC paths,
        // drive-letter paths and, where the separator is a slash, slash-rooted paths are absolute.
        if (UpperCanonicalPath.Length < 3)
          return false;
        if (UpperCanonicalPath[0] == FileSystemDefinition.DirectorySeparatorChar
            && UpperCanonicalPath[1] == FileSystemDefinition.DirectorySeparatorChar)
          return true;
        if (UpperCanonicalPath[1] == FileSystemDefinition.VolumeSeparatorChar)
          return true;
        // Under Mono on Unix, where the separator is '/', a path rooted at '/' is absolute too.
        if (FileSystemDefinition.DirectorySeparatorChar == '/' && UpperCanonicalPath[0] == '/')
          return true;
        return false;
      }
    }

    public bool IsUnc
    {
      get
      {
        if (FullPath.Length < 3)
          return false;
        // Paths with a \\? prefix, including the \\?\UNC\ form, do not count as UNC here.
        return FullPath[0] == FileSystemDefinition.DirectorySeparatorChar
               && FullPath[1] == FileSystemDefinition.DirectorySeparatorChar
               && (FullPath[2] != '?');
      }
    }

    public bool IsEmpty => string.IsNullOrEmpty(FullPath);

    public bool IsHidden => (FileSystemPathEx.TryGetAttributes(this) & FileAttributes.Hidden) != 0;

    public bool IsSystem => (FileSystemPathEx.TryGetAttributes(this) & FileAttributes.System) != 0;

    /// <summary>
    /// Detects a lock by opening the file exclusively. An IOException means another handle holds
    /// the file. A missing file, or any other exception (which is logged), gives false. The stream
    /// is closed in finally, so the probe leaves no handle open.
    /// </summary>
    public bool IsLocked
    {
      get
      {
        Stream stream = null;
        try
        {
          if (ExistsFile)
            stream = FileSystemPathEx.OpenFileForReadingExclusive(this);
        }
        catch (IOException)
        {
          return true;
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
        finally
        {
          if (stream != null)
            stream.Close();
        }
        return false;
      }
    }

    /// <summary>
    /// Returns last component of the path (name of file or directory).
    /// </summary>
    [NotNull]
    public string Name
    {
      get
      {
        // Double-checked locking: the volatile read skips the lock once the value is cached, and
        // the second check inside stops two threads from both computing it. C:\a\b.txt gives
        // b.txt; a root such as C:\ has no separator before its last character, so its name is the
        // whole path.
        if (myName == null)
        {
          lock (this)
          {
            if (myName == null)
            {
              int lastSeparatorPosition = GetLastSeparatorPosition();

              myName = lastSeparatorPosition >= 0 ? FullPath.Substring(lastSeparatorPosition + 1) : FullPath;
            }
          }
        }
        return myName;
      }
    }

    [NotNull]
    public string NameWithoutExtension
    {
      get
      {
        if (myNameWithoutExtension == null)
        {
          lock (this)
          {
            if (myNameWithoutExtension == null)
            {
              int lastSeparatorPosition = GetLastSeparatorPosition();
              int nameBegin = lastSeparatorPosition >= 0 ? lastSeparatorPosition + 1 : 0;
              // Only a dot after the last separator counts. C:\a.b\c gives c, and a name that
              // starts with a dot, as in C:\x\.gitignore, gives an empty string.
              int dotPosition = FullPath.LastIndexOf(FileSystemPathParser.DOT);
              int nameEnd = dotPosition >= nameBegin ? dotPosition : FullPath.Length;
              myNameWithoutExtension = nameBegin < nameEnd ? FullPath.Substring(nameBegin, nameEnd - nameBegin) : string.Empty;
            }
          }
        }
        return myNameWithoutExtension;
      }
    }

    [NotNull]
    public static FileSystemPath CreateByCanonicalPath([NotNull] string path)
    {
      // Skips normalization, so the caller must pass a string already in canonical form; equality
      // compares its uppercase copy directly.
      if (path == null)
        throw new ArgumentNullException(nameof(path));
      return new FileSystemPath(path, true);
    }


    /// <exception cref="ArgumentNullException"><paramref name="first"/> or <paramref name="second"/> is <c>null</c>.</exception>
    /// <exception cref="NotSupportedException">The method implementation does not support path (currently it does not support UNC).</exception>
    [NotNull]
    public static FileSystemPath GetDeepestCommonParent([NotNull] FileSystemPath first, [NotNull] FileSystemPath second)
    {
      if (first == null)
        throw new ArgumentNullException(nameof(first));
      if (second == null)
        throw new ArgumentNullException(nameof(second));

      // Walks both paths up one level per recursion until one is a prefix of the other. C:\a\b and
      // C:\a\c recurse to C:\a and C:\a, which is returned. C:\x and D:\y end at Empty, because
      // Empty is a prefix of every path.
      if (first.IsPrefixOf(second))
        return first;

      if (second.IsPrefixOf(first))
        return second;

      if (first.IsEmpty)
        return first;

      if (second.IsEmpty)
        return second;

      return GetDeepestCommonParent(first.Directory, second.Directory);
    }

    [NotNull, Pure]
    public static FileSystemPath TryParse([CanBeNull] string path)
    {
      // Null yields Empty, and so does any exception thrown during parsing, not only invalid-path
      // errors.
      if (path == null)
        return Empty;
      try
      {
        return new FileSystemPath(path);
      }
      catch (Exception)
      {
        return Empty;
      }
    }

    public static explicit operator string([NotNull] FileSystemPath path)
    {
      if (path == null)
        throw new ArgumentNullException(nameof(path));
      // The conversion is explicit only and returns FullPath in its original case.
      return path.FullPath;
    }

    /// <summary>
    /// Changes extension of current <see cref="FileSystemPath"/> and returns new instance, doesn't modify current.
    /// </summary>
    /// <param name="newExtension">Extension (with or without initial dot) or <c>null</c> to remove extension.</param>
    /// <returns>Empty string on error or new path with modified extension.</returns>
    [Pure, NotNull]
    public FileSystemPath ChangeExtension([CanBeNull] string newExtension)
    {
      string normalizedExtension;
      if (string.IsNullOrEmpty(newExtension))
        normalizedExtension = string.Empty;
      else
      {
        try
        {
          // Extension text that fails normalization returns Empty rather than throwing.
          normalizedExtension = FileSystemPathParser.Normalize(newExtension);
        }
        catch (InvalidPathException)
        {
          return Empty;
        }
      }

      // For C:\a.txt the old extension .txt has length 4, so with cs the part C:\a is kept and
      // C:\a.cs returned; with null or empty the result is C:\a. A length of 1 is the lone dot
      // from ExtensionWithDot, meaning no extension.
      int oldExtensionDotLength = ExtensionWithDot.Length;
      if (string.IsNullOrEmpty(normalizedExtension))
      {
        if (oldExtensionDotLength == 1)
          return Clone();
        int nameLength = FullPath.Length - oldExtensionDotLength;
        return new FileSystemPath(FullPath.Substring(0, nameLength), UpperCanonicalPath.Substring(0, nameLength));
      }

      if (oldExtensionDotLength == 1)
      {
        // The extension is uppercased separately so UpperCanonicalPath stays in step with FullPath
        // without normalizing again. A leading dot is used as given, not doubled.
        if (normalizedExtension[0] == FileSystemPathParser.DOT)
          return new FileSystemPath(FullPath + normalizedExtension, UpperCanonicalPath + normalizedExtension.ToUpperInvariant());
        return new FileSystemPath(FullPath + "." + normalizedExtension, UpperCanonicalPath + "." + normalizedExtension.ToUpperInvariant());
      }

      int fileNameLength = FullPath.Length - oldExtensionDotLength;
      if (normalizedExtension[0] == FileSystemPathParser.DOT)
        return new FileSystemPath(
          FullPath.Substring(0, fileNameLength) + normalizedExtension,
          UpperCanonicalPath.Substring(0, fileNameLength) + normalizedExtension.ToUpperInvariant());
      return new FileSystemPath(
        FullPath.Substring(0, fileNameLength) + "." + normalizedExtension,
        UpperCanonicalPath.Substring(0, fileNameLength) + "." + normalizedExtension.ToUpperInvariant());
    }

    [Pure, NotNull]
    public FileSystemPath Clone()
    {
      // Builds a new instance over the same strings. The cached name and hash are not copied and
      // are recomputed on demand.
      return new FileSystemPath(FullPath, UpperCanonicalPath);
    }

    /// <summary>
    /// Combines current <see cref="FileSystemPath"/> with given relative or absolute <paramref name="other"/> <see cref="FileSystemPath"/>.
    /// </summary>
    /// <param name="other">Relative or absolute <see cref="FileSystemPath"/> to combine with.</param>
    /// <returns>Combined <see cref="FileSystemPath"/>path.</returns>
    [NotNull, Pure]
    public FileSystemPath Combine([NotNull] FileSystemPath other)
    {
      if (other == null)
        throw new ArgumentNullException(nameof(other));
      // An absolute other replaces this path entirely; a relative one is appended through the
      // string overload.
      if (!other.IsAbsolute)
        return Combine(other.FullPath);
      return other;
    }

    /// <summary>
    /// Combines current <see cref="FileSystemPath"/> with given relative or absolute <paramref name="component"/> string.
    /// </summary>
    /// <param name="component">Relative or absolute <see cref="FileSystemPath"/> to combine with in string representation.</param>
    /// <returns>Combined <see cref="FileSystemPath"/>path.</returns>
    /// <exception cref="ArgumentException">Invalid characters in path</exception>
    [NotNull, Pure]
    public FileSystemPath Combine([CanBeNull] string component)
    {
      // An empty component returns this instance, and an empty base path parses the component
      // alone.
      if (string.IsNullOrEmpty(component))
        return this;

      if (string.IsNullOrEmpty(FullPath))
        return new FileSystemPath(component);

      if (component.IndexOfAny(FileSystemDefinition.InvalidPathChars) != -1)
        throw new ArgumentException("Invalid characters in path", nameof(component));

      // Components of three or more characters may be rooted. \\server... or C:\... replace this
      // path, while a single leading separator, which is relative to the current drive, throws.
      if (component.Length > 2)
      {
        if (component[0] == FileSystemDefinition.DirectorySeparatorChar || component[0] == FileSystemDefinition.AltDirectorySeparatorChar)
        {
          if (component[1] != FileSystemDefinition.DirectorySeparatorChar && component[1] != FileSystemDefinition.AltDirectorySeparatorChar)
            throw new ArgumentException(@"Relative to drive paths is not supported", nameof(component));
          return new FileSystemPath(component);
        }

        if (component[1] == FileSystemDefinition.VolumeSeparatorChar)
          return new FileSystemPath(component);
      }

      // Otherwise joins with exactly one separator, e.g. C:\a and b\c give C:\a\b\c; the
      // constructor then normalizes the result.
      var lastChar = FullPath[FullPath.Length - 1];
      return new FileSystemPath(lastChar != FileSystemDefinition.DirectorySeparatorChar &&
        lastChar != FileSystemDefinition.AltDirectorySeparatorChar
          ? FullPath + FileSystemDefinition.DirectorySeparatorString + component
          : FullPath + component);
    }

    /// <summary>
    /// Combines current <see cref="FileSystemPath"/> with given relative or absolute path with <paramref name="shortName"/>.
    /// </summary>
    /// <param name="shortName">Relative <see cref="FileSystemPath"/> unsafe name in string representation to combine with.</param>
    /// <returns>Combined <see cref="FileSystemPath"/>path.</returns>
    /// <exception cref="ArgumentException">Invalid characters in path</exception>
    [NotNull, Pure]
    public FileSystemPath CombineWithShortName([NotNull] string shortName)
    {
      // Needs a non-empty base path, because the last character of FullPath is read below.
      if (shortName.IndexOfAny(FileSystemDefinition.InvalidPathChars) != -1)
        throw new ArgumentException("Invalid characters in path", nameof(shortName));

      FileSystemPath result;

      var lastChar = FullPath[FullPath.Length - 1];
      if (lastChar != FileSystemDefinition.DirectorySeparatorChar &&
          lastChar != FileSystemDefinition.AltDirectorySeparatorChar)
        result = new FileSystemPath(FullPath + FileSystemDefinition.DirectorySeparatorString + shortName);
      else
        result = new FileSystemPath(FullPath + shortName);

      // Presets the cached name to shortName as given, so Name returns it without recomputing it
      // from the normalized path.
      result.myName = shortName;
      return result;
    }

    /// <exception cref="ArgumentNullException"><paramref name="basePath"/> is <c>null</c>.</exception>
    /// <exception cref="NotSupportedException">The method implementation does not support UNC paths.</exception>
    [NotNull, Pure]
    public FileSystemPath ConvertToRelativePath([NotNull] FileSystemPath basePath)
    {
      if (basePath == null)
        throw new ArgumentNullException(nameof(basePath));
      // Components are compared in uppercase so the match is case-insensitive, while the kept tail
      // is cut from FullPath so it keeps its original case.
      var resultPath = ConvertToRelativePath(UpperCanonicalPath, basePath.UpperCanonicalPath, FullPath);
      return new FileSystemPath(resultPath);
    }

    [NotNull]
    public string[] GetPathComponents()
    {
      // E.g. C:\a\b splits into C:, a and b; Empty gives an empty array.
      return !IsEmpty ? FullPath.Split(FileSystemDefinition.DirectorySeparatorChar) : EmptyArray<string>.Instance;
    }

    /// <exception cref="ArgumentNullException"><paramref name="otherPath"/> is <c>null</c>.</exception>
    public bool IsPrefixOf([NotNull] FileSystemPath otherPath)
    {
      if (otherPath == null)
        throw new ArgumentNullException(nameof(otherPath));

      // Empty is a prefix of every path.
      if (IsEmpty)
        return true;
      if (otherPath.FullPath.Length < FullPath.Length)
        return false;
      // The next character must be a separator unless this path ends with one, so C:\ab is not
      // taken as having the prefix C:\a.
      if (otherPath.FullPath.Length != FullPath.Length && otherPath.FullPath[FullPath.Length] != FileSystemDefinition.DirectorySeparatorChar
          && FullPath[FullPath.Length - 1] != FileSystemDefinition.DirectorySeparatorChar)
        return false;
      // E.g. C:\ is a prefix of C:\a because it ends with a separator; the uppercase forms make
      // the comparison case-insensitive.
      return otherPath.UpperCanonicalPath.StartsWith(UpperCanonicalPath, StringComparison.Ordinal);
    }

    /// <exception cref="ArgumentNullException"><paramref name="otherPath"/> is <c>null</c>.</exception>
    public bool IsSuffixOf([NotNull] FileSystemPath otherPath)
    {
      if (otherPath == null)
        throw new ArgumentNullException(nameof(otherPath));
      if (IsEmpty)
        return true;
      if (otherPath.FullPath.Length < FullPath.Length)
        return false;
      // The character just before the matching tail must be a separator, so b\c is a suffix of
      // C:\a\b\c but not of C:\a\xb\c.
      if (otherPath.FullPath.Length != FullPath.Length && otherPath.FullPath[otherPath.FullPath.Length - FullPath.Length - 1] != FileSystemDefinition.DirectorySeparatorChar)
        return false;
      return otherPath.UpperCanonicalPath.EndsWith(UpperCanonicalPath, StringComparison.Ordinal);
    }

    [Pure, NotNull]
    public FileSystemPath RemoveFirstComponent()
    {
      // E.g. a\b\c gives b\c. A single component, or one followed only by a trailing separator,
      // gives Empty.
      var nIndex = FullPath.IndexOf(FileSystemDefinition.DirectorySeparatorChar);
      if (nIndex < 0)
        return Empty;
      if (nIndex + 1 < FullPath.Length)
        return new FileSystemPath(FullPath.Substring(nIndex + 1));
      return Empty;
    }

    /// <exception cref="ArgumentNullException"><paramref name="prefix"/> is <c>null</c>.</exception>
    [Pure, NotNull]
    public FileSystemPath RemovePrefix([NotNull] FileSystemPath prefix)
    {
      if (prefix == null)
        throw new ArgumentNullException(nameof(prefix));
      // The prefix test is a plain case-insensitive string match. The result is cut after the
      // prefix, skipping one separator: C:\a\b minus C:\a gives b, and C:\a\b minus C:\ gives a\b.
      // Equal paths give Empty, and a prefix that does not match returns this.
      if (UpperCanonicalPath.StartsWith(prefix.UpperCanonicalPath, StringComparison.Ordinal))
      {
        if (FullPath.Length == prefix.FullPath.Length)
          return Empty;
        int nIndex = Math.Min(prefix.FullPath.Length, FullPath.Length - 1);
        var ch = FullPath[nIndex];
        if (ch == FileSystemDefinition.DirectorySeparatorChar)
          nIndex = Math.Min(nIndex + 1, FullPath.Length - 1);
        return new FileSystemPath(FullPath.Substring(nIndex));
      }

      return this;
    }

    [NotNull]
    public Uri ToDirectoryUri()
    {
      // The trailing slash makes the URI denote a directory, so relative URIs resolve inside it
      // instead of replacing its last segment. The path must be absolute or Uri throws
      // UriFormatException.
      return new Uri(FullPath + "/", UriKind.Absolute);
    }

    [NotNull]
    public Uri ToUri()
    {
      // Relative paths produce a relative Uri.
      return new Uri(FullPath, IsAbsolute ? UriKind.Absolute : UriKind.Relative);
    }

    [NotNull]
    public FileSystemPath TryCombine([NotNull] string component)
    {
      // Null still throws; only failures inside Combine are turned into Empty.
      if (component == null)
        throw new ArgumentNullException(nameof(component));
      try
      {
        return Combine(component);
      }
      catch (Exception)
      {
        return Empty;
      }
    }

    /// <exception cref="ArgumentNullException"><paramref name="upperAbsolutePathToConvert"/> or <paramref name="upperBasePath"/> is <c>null</c>.</exception>
    [NotNull]
    private static string ConvertToRelativePath(
      [NotNull] string upperAbsolutePathToConvert,
      [NotNull] string upperBasePath,
      [NotNull] string originalPath)
    {
      if (upperAbsolutePathToConvert == null)
        throw new ArgumentNullException(nameof(upperAbsolutePathToConvert));
      if (upperBasePath == null)
        throw new ArgumentNullException(nameof(upperBasePath));

      // For C:\A\B\C.TXT against base C:\A\D the parts are C:, A, B, C.TXT and C:, A, D. Two
      // components match and the base has one more, giving .., then \ and the original text after
      // C:\A\, so the result is ..\B\c.txt in its original case.
      string[] absoluteComponents = upperAbsolutePathToConvert.Split(FileSystemDefinition.DirectorySeparatorChar);
      string[] baseComponents = upperBasePath.Split(FileSystemDefinition.DirectorySeparatorChar);

      // Different first components, such as different drives, have no relative form, so the
      // original path is returned unchanged.
      if (!absoluteComponents[0].Equals(baseComponents[0]))
        return originalPath;

      // Index 0 has already matched, so counting the common run starts at 1.
      int commonComponent = 1;
      for (;
        commonComponent < Math.Min(absoluteComponents.Length, baseComponents.Length) &&
        absoluteComponents[commonComponent].Equals(baseComponents[commonComponent]);
        commonComponent++)
        ;

      // Each base component past the common run needs one .. step.
      int needsStepsUp = baseComponents.Length - commonComponent;

      var resultPath = new StringBuilder();
      bool needsPrefix = true;
      for (int i = 0; i < needsStepsUp; i++)
      {
        // Separators in the output are backslashes whatever the platform separator is.
        resultPath.Append(needsPrefix ? ".." : @"\..");
        needsPrefix = false;
      }

      if (!needsPrefix)
        resultPath.Append(@"\");
      if (commonComponent < absoluteComponents.Length)
      {
        int len = 0;
        // Sums each common component plus its separator to find where the rest starts. Positions
        // taken from the uppercase string are applied to originalPath.
        for (int i = 0; i < commonComponent; i++)
          len += absoluteComponents[i].Length + 1;
        resultPath.Append(originalPath.Substring(len));
      }
      
      return resultPath.ToString();
    }

    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <c>null</c>.</exception>
    /// <exception cref="InvalidPathException">Path is not correct.</exception>
    /// <exception cref="NotSupportedException">The method implementation does not support UNC paths.</exception>
    [NotNull]
    private static string GetCanonicalPath([NotNull] string path)
    {
      if (path == null)
        throw new ArgumentNullException(nameof(path));

      // All normalization and validation happen in FileSystemPathParser.Normalize; its
      // InvalidPathException reaches callers of the public constructor.
      return FileSystemPathParser.Normalize(path);
    }

    private int GetLastSeparatorPosition()
    {
      int length = FullPath.Length;
      // Starts one character before the end, so a trailing separator is ignored: C:\a gives 2 and
      // C:\ gives -1.
      return FullPath.LastIndexOf(FileSystemDefinition.DirectorySeparatorChar, Math.Max(length - 2, 0));
    }

    public static bool operator !=(FileSystemPath left, FileSystemPath right)
    {
      return !(left == right);
    }

    public static bool operator ==(FileSystemPath left, FileSystemPath right)
    {
      if (ReferenceEquals(left, right))
        return true;
      if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
        return false;
      // Ordinal equality of the uppercase forms, so C:\A and c:\a are equal; two nulls are equal
      // through the reference check.
      return Equals(left.UpperCanonicalPath, right.UpperCanonicalPath);
    }

    public override bool Equals(object obj)
    {
      // Objects that are not a FileSystemPath become null and compare unequal to this instance.
      return this == obj as FileSystemPath;
    }

    public bool Equals(FileSystemPath other)
    {
      return this == other;
    }

    public override int GetHashCode()
    {
      // Caches the hash on first use. Equal paths share UpperCanonicalPath, so they also share the
      // hash.
      return myHashCode ?? (myHashCode = UpperCanonicalPath.GetHashCode()).Value;
    }

    public override string ToString() => FullPath;
  }
}
