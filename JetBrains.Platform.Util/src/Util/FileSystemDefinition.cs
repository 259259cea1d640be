namespace JetBrains.Util
{
  using System;
  using System.Globalization;
  using System.IO;
  using System.Linq;

  using JetBrains.Annotations;
  using JetBrains.Interop.WinApi;
  using JetBrains.Interop.WinApi.Declarations.Constants;
  using JetBrains.Util.dataStructures;


  /// <summary>Defines a platform-specific sets of constants and base filesystem paths.</summary>
  public static class FileSystemDefinition
  {
    /// <summary>Represents directory separator of filesystem.</summary>
    public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;
    /// <summary>Represents directory separator of filesystem.</summary>
    public static readonly string DirectorySeparatorString = Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
    /// <summary>Represents alternative directory separator of filesystem.</summary>
    public static readonly char AltDirectorySeparatorChar = Path.AltDirectorySeparatorChar;
    /// <summary>Represents alternative directory separator of filesystem.</summary>
    public static readonly string AltDirectorySeparatorString = Path.AltDirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
    /// <summary>Represents special symbol that separate volume (disk) name and the rest of path.</summary>
    public static readonly char VolumeSeparatorChar   = Path.VolumeSeparatorChar;

    /// <summary>Filesystem-specific forbidden chars in file and directory name.</summary>
    public static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();
    /// <summary>Filesystem-specific forbidden chars in path.</summary>
    public static readonly char[] InvalidPathChars     = Path.GetInvalidPathChars();

    /// <summary>Constructor. Sets up windows error mode.</summary>
    static FileSystemDefinition() 
    {
      // This is the default workaround for removable media. From Microsoft's website for SetErrorMode
      // (//msdn.microsoft.com/library/default.asp?url=/library/en-us/dllproc/base/seterrormode.asp)
      // Particularly, the section on not displaying critical errors.
      Win32ErrorMode oldMode = Kernel32Dll.SetErrorMode(Win32ErrorMode.SEM_FAILCRITICALERRORS | Win32ErrorMode.SEM_NOOPENFILEERRORBOX);
      // The first call only reads the current mode; the second merges the two flags into it so
      // flags set elsewhere in the process are kept rather than overwritten.
      Kernel32Dll.SetErrorMode(oldMode | Win32ErrorMode.SEM_FAILCRITICALERRORS | Win32ErrorMode.SEM_NOOPENFILEERRORBOX);
    }
    /// <returns>all logical drives (volumes) currently presented in system.</returns>
    /// <remarks>For windows systems each volume represented by one of 26 capital english letters</remarks>
    public static FileSystemPath[] GetRoots()
    {
      // Roots are listed as they are at call time; a drive mounted or removed later is not
      // reflected in the returned array.
      return Directory.GetLogicalDrives().Select(x => new FileSystemPath(x)).ToArray();
    }

    /// <returns>system temporary path (i.e. TEMP environment variable for Windows)</returns>
    [NotNull]
    public static FileSystemPath GetTempPath() 
    {
      // Each call reads the temp path again, so a change to the environment between calls yields a
      // different parent.
      return new FileSystemPath(System.IO.Path.GetTempPath());
    }

    /// <summary>
    /// Creates new temporary directory
    /// </summary>
    /// <param name="parent">parent directory. if <c>null</c> is specified <see cref="FileSystemDefinition.GetTempPath"/> will be used</param>
    /// <param name="prefix">prefix of resulting directory name</param>
    /// <returns>
    /// CWD[!parent].FullName + '/' + prefix + '{random}.tmp'.
    /// Directory guaranted to exist.
    /// </returns>
    [NotNull]
    public static FileSystemPath CreateTemporaryDirectory(FileSystemPath parent = null, string prefix = "")
    {
      // A null parent falls back to the temp folder; the empty extension means the name is just
      // prefix plus the random part.
      return CreateTempEntity(StringUtil.GenerateRandomName, CreateNewDirectoryAtomic, null, parent ?? GetTempPath(), prefix, "");
    }

    /// <summary>
    /// Creates new temporary directory with deletion subscribe to specified lifetime 
    /// </summary>
    /// <param name="lifetime">reference lifetime to attach directory deletion</param>
    /// <param name="parent">parent directory. if <c>null</c> is specified <see cref="FileSystemDefinition.GetTempPath"/> will be used</param>
    /// <param name="prefix">prefix of resulting directory name</param>
    /// <returns>
    /// specified lifetime end -> CWD[!parent].FullName + '/' + prefix + '{random}.tmp'.Delete().
    /// Directory guaranted to exist.
    /// </returns>
    [NotNull]
    public static FileSystemPath CreateTemporaryDirectory(JetBrains.DataFlow.Lifetime lifetime, FileSystemPath parent = null, string prefix = "")
    {
      // Same as the overload without a lifetime, except the directory is scheduled for deletion
      // when the lifetime ends.
      return CreateTempEntity(StringUtil.GenerateRandomName, CreateNewDirectoryAtomic, lifetime, parent ?? GetTempPath(), prefix, "");
    }

    /// <summary>
    /// Creates new temporary file
    /// </summary>
    /// <param name="parent">parent directory. if <c>null</c> is specified <see cref="FileSystemDefinition.GetTempPath"/> will be used</param>
    /// <param name="extensionWithDot">resulting file extension (including '.')</param>
    /// <param name="prefix">prefix of resulting file name</param>
    /// <param name="handler">resulting file open handler to eliminate possible race</param>
    /// <returns>
    /// CWD[!parent].FullName + '/' + prefix + '{random}' + extensionWithDot
    /// File guaranted to exist and to be accessible for reading and writing.
    /// </returns>
    [NotNull]
    public static FileSystemPath CreateTemporaryFile(FileSystemPath parent = null, string extensionWithDot = ".bin", string prefix = "", Action<FileStream> handler = null)
    {
      // The handler runs while the new file is still open exclusively, so no other process can
      // touch it before the caller does.
      return CreateTempEntity(StringUtil.GenerateRandomName, path => CreateNewFileAtomic(path, handler), null, parent ?? GetTempPath(), prefix, extensionWithDot);
    }

    /// <summary>
    /// Creates new temporary file with deletion subscribe to specified lifetime 
    /// </summary>
    /// <param name="lifetime">reference lifetime to attach file deletion</param>
    /// <param name="parent">parent directory. if <c>null</c> is specified <see cref="FileSystemDefinition.GetTempPath"/> will be used</param>
    /// <param name="extensionWithDot">resulting file extension (including '.')</param>
    /// <param name="prefix">prefix of resulting file name</param>
    /// <param name="handler">file open handler to eliminate possible race</param>
    /// <returns>
    /// specified lifetime end -> CWD[!parent].FullName + '/' + prefix + '{random}' + extensionWithDot.Delete().
    /// File guaranted to exist and to be accessible for reading and writing.
    /// </returns>
    [NotNull]
    public static FileSystemPath CreateTemporaryFile(this JetBrains.DataFlow.Lifetime lifetime, FileSystemPath parent = null, string extensionWithDot = ".bin", string prefix = "", Action<FileStream> handler = null)
    {
      // Deletion is attached to the lifetime only after creation succeeds, so a failed attempt
      // never schedules a delete.
      return CreateTempEntity(StringUtil.GenerateRandomName, path => CreateNewFileAtomic(path, handler), lifetime, parent ?? GetTempPath(), prefix, extensionWithDot);
    }

    /// <summary>
    /// CreateDirectoryW fails when the path already exists, which turns the create call into the
    /// existence test and avoids a check-then-create race.
    /// </summary>
    private static bool CreateNewDirectoryAtomic(FileSystemPath path)
    {
      return Kernel32Dll.CreateDirectoryW(path.FileAccessPath, IntPtr.Zero);
    }

    /// <summary>
    /// FileMode.CreateNew fails if the file exists, so success means this call made it;
    /// FileShare.None keeps others out while the handler runs.
    /// </summary>
    private static bool CreateNewFileAtomic(FileSystemPath path, Action<FileStream> handler = null)
    {
      FileStream result = null;
      // Any exception, from the open or from the handler, is swallowed. If the open succeeded but
      // the handler threw, result is set and the attempt still counts as success.
      Logger.CatchIgnore(() => { result = path.OpenStream(FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None); if (handler != null) handler(result); });
      // The stream is always closed here, so the caller only gets a path and must reopen the file.
      if (result != null)
        result.Dispose();
      return result != null;
    }

    /// <summary>
    /// Retries random names until the creator reports it made a new entry. The creator must return
    /// false when the name is taken, or an existing entry could be returned.
    /// </summary>
    private static FileSystemPath CreateTempEntity(
      Func<string> randomNameGenerator, 
      Func<FileSystemPath, bool> creator, 
      [CanBeNull] JetBrains.DataFlow.Lifetime lifetime, 
      [NotNull] FileSystemPath parent, [NotNull] string prefix, [NotNull] string extension)
    {
      if (parent == null) throw new ArgumentNullException("parent");
      if (prefix == null) throw new ArgumentNullException("prefix");
      if (extension == null) throw new ArgumentNullException("extension");

      // With 15 attempts, about 15 random names are tried before giving up; each failure, whether
      // a name clash or another error, uses one attempt.
      const int trialCount = 15; // 100$ hypothesis: if can't find in 15 attempts then can't do never
      for (int i = 0; i < trialCount; i++)
      {
        string fileName = prefix + randomNameGenerator() + extension;
        FileSystemPath result = parent.Combine(fileName);

        if (creator(result))
        {
          if (lifetime != null)
            lifetime.AddAction(result.Delete);
          return result;
        }
      }

      // Reached only after every attempt failed, which also covers a missing or unwritable parent,
      // not just name clashes.
      throw new InvalidOperationException("Failed to find a file/directory name that doesn't exist yet under " + parent.QuoteIfNeeded());
    }
  }
}
