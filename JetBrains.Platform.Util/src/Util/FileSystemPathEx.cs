using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;

namespace JetBrains.Util
{
  /// <summary>
  /// Extension methods for <see cref="FileSystemPath"/> class.
  /// </summary>
  public static class FileSystemPathEx
  {
    /// <summary>
    /// Returns a hierarchy of path entries from the specified file or folder
    /// up to the topmost directory in the chain.
    /// </summary>
    /// <param name="path">The file or folder path.</param>
    /// <returns>All parent entries.</returns>
    [NotNull]
    public static IEnumerable<FileSystemPath> GetParentDirectories([NotNull] this FileSystemPath path)
    {
      // The starting path itself is not yielded. The walk stops when Directory comes back empty,
      // which happens above the topmost folder.
      var folder = path.Directory;
      while (!folder.IsEmpty)
      {
        yield return folder;
        folder = folder.Directory;
      }
    }

    /// <summary>
    /// Returns a hierarchy of child directories from the specified directory.
    /// </summary>
    /// <param name="path">The directory path.</param>
    /// <param name="mask">The file system entity search mask.</param>
    /// <param name="flags">The search flags.</param>
    /// <returns>All child entries matching the criteria.</returns>
    [NotNull]
    public static IEnumerable<FileSystemPath> GetChildDirectories(
      [NotNull] this FileSystemPath path, [NotNull] string mask = "*", PathSearchFlags flags = PathSearchFlags.None)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (mask == null) throw new ArgumentNullException("mask");
      // Asking for directories while excluding directories yields the shared empty list rather
      // than a new one. Callers must not modify the returned list.
      if ((flags & PathSearchFlags.ExcludeDirectories) != 0)
        return EmptyList<FileSystemPath>.InstanceList;

      var result = new List<FileSystemPath>();
      // Recursion lists every subfolder with "*" regardless of mask, so matches nested under
      // non-matching folders are still found. Descendants are added before this folder's own
      // matches, so deeper entries come first in the result.
      if (flags.Has(PathSearchFlags.RecurseIntoSubdirectories))
        foreach (var folder in path.GetDirectoryEntries("*", false))
          result.AddRange(folder.GetChildDirectories(mask, flags));
      foreach (FileSystemPath folder in path.GetDirectoryEntries(mask, false))
        if ((flags & PathSearchFlags.ExcludeHidden) == 0 || !folder.IsHidden)
          result.Add(folder);
      return result;
    }

    /// <summary>
    /// Returns a hierarchy of child files matching the specified search criteria from
    /// the specified directory.
    /// </summary>
    /// <param name="path">The directory path.</param>
    /// <param name="mask">The file system entity search mask.</param>
    /// <param name="flags">The search flags.</param>
    /// <returns>All child entries matching the criteria.</returns>
    [NotNull]
    public static IList<FileSystemPath> GetChildFiles(
      [NotNull] this FileSystemPath path, [NotNull] string mask = "*", PathSearchFlags flags = PathSearchFlags.None)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (mask == null) throw new ArgumentNullException("mask");
      if ((flags & PathSearchFlags.ExcludeFiles) != 0)
        return EmptyList<FileSystemPath>.InstanceList;

      var result = new List<FileSystemPath>();
      // Recursion walks only the direct child folders from GetChildDirectories with default flags;
      // each recursive call repeats this one level down. Nested files therefore come before this
      // folder's own files.
      if (flags.Has(PathSearchFlags.RecurseIntoSubdirectories))
        foreach (var folder in GetChildDirectories(path))
          result.AddRange(GetChildFiles(folder, mask, flags));
      foreach (FileSystemPath file in path.GetDirectoryEntries(mask, true))
        if ((flags & PathSearchFlags.ExcludeHidden) == 0 || !file.IsHidden)
          result.Add(file);
      return result;
    }

    /// <summary>
    /// Determines whether the specified path is <c>null</c> or empty (which is a valid state for a
    /// <see cref="FileSystemPath"/>).
    /// </summary>
    /// <param name="path">The path to be checked.</param>
    /// <returns>True if the path is <c>null</c> or empty; otherwise False.</returns>
    [ContractAnnotation("path:null => true")]
    public static bool IsNullOrEmpty([CanBeNull] this FileSystemPath path)
    {
      return path == null || path.IsEmpty;
    }

    [ContractAnnotation("path:null => false")]
    public static bool IsNotNullOrEmpty([CanBeNull] this FileSystemPath path)
    {
      return !path.IsNullOrEmpty();
    }

    /// <summary>
    /// Determines whether the specified path is relative to a drive root. E.g. \Folder\File.ext.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>True if the path is relative to a drive root; otherwise False.</returns>
    [ContractAnnotation("path:null => false")]
    public static bool IsRelativeToDriveRoot([CanBeNull] this FileSystemPath path)
    {
      if (path.IsNullOrEmpty())
        return false;
      var fullPath = path.FullPath;
      // Requires at least three characters, a leading separator, and a second character that is
      // not a separator. "\Folder" is drive-root relative, while "\\server" (a UNC path) and a
      // lone "\" are not.
      if (fullPath.Length > 2)
        if ((fullPath[0] == FileSystemDefinition.DirectorySeparatorChar ||
             fullPath[0] == FileSystemDefinition.AltDirectorySeparatorChar) &&
            (fullPath[1] != FileSystemDefinition.DirectorySeparatorChar &&
             fullPath[1] != FileSystemDefinition.AltDirectorySeparatorChar))
          return true;
      return false;
    }

    /// <summary>
    /// Quotes the full path of the specified file system path with quotes if required.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The path with quotes if required. E.g.: a file "C:\Windows" will return "\"C:\Windows\""
    /// while "C:\Windows\notepad.exe" will return as is.</returns>
    [NotNull]
    public static string QuoteIfNeeded([CanBeNull] this FileSystemPath path)
    {
      // Returns the marker text instead of throwing, so the result can go straight into messages.
      return path == null
               ? "<NULL>"
               : path.FullPath.QuoteIfNeeded();
    }

    /// <summary>
    /// Reads the file-style stream. Not recommended for use with the directories (use <see cref="GetChildFiles"/>,
    /// <see cref="GetChildDirectories"/> to query sub-children).
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    public static void ReadStream([NotNull] this FileSystemPath path, [NotNull, InstantHandle] Action<Stream> FRead)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReading())
        FRead(stream);
    }

    /// <summary>
    /// Reads the file-style stream. Not recommended for use with the directories (use <see cref="GetChildFiles"/>,
    /// <see cref="GetChildDirectories"/> to query sub-children).
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    public static T ReadStream<T>([NotNull] this FileSystemPath path, [NotNull, InstantHandle] Func<Stream, T> FRead)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReading())
        return FRead(stream);
    }

    /// <summary>
    /// Opens the file's stream for reading. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    public static Stream OpenFileForReading([NotNull] this FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      // Shares ReadWrite and Delete so the file can be read while other processes write to it,
      // rename it or delete it.
      return path.OpenStream(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Reads the file-style stream. Locks it. Not recommended for use with the directories (use <see cref="GetChildFiles"/>,
    /// <see cref="GetChildDirectories"/> to query sub-children).
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    public static void ReadStreamExclusive([NotNull] this FileSystemPath path, [NotNull] Action<Stream> FRead)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReadingExclusive())
        FRead(stream);
    }

    /// <summary>
    /// Opens the file's stream for exclusive reading. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    public static Stream OpenFileForReadingExclusive([NotNull] this FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      // Shares only Read, so other writers are blocked while this stream is open, but other
      // readers are not.
      return path.OpenStream(FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// Converts the <see cref="Uri"/> to a local file system path.
    /// </summary>
    /// <param name="uri">The URI.</param>
    /// <returns>File system path corresponding to the specified <see cref="Uri"/>
    /// or if a relative <see cref="Uri"/> was specified the current <see cref="Uri"/> as is.</returns>
    [NotNull]
    public static FileSystemPath ToFileSystemPath([NotNull] this Uri uri)
    {
      if (uri == null) throw new ArgumentNullException("uri");
      // Absolute non-file URIs such as http are rejected; relative ones pass through.
      if (uri.IsAbsoluteUri && !uri.IsFile)
        throw new InvalidOperationException(
          string.Format("The URI {0} could not be converted to a file system path because it is not a file URI.",
            uri.ToString().QuoteIfNeeded()));
      // A relative URI has no LocalPath, so its string form is used as the path text instead.
      return new FileSystemPath(uri.IsAbsoluteUri ? uri.LocalPath : uri.ToString());
    }

    /// <summary>
    /// Writes the file-style stream. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FWrite">The write callback.</param>
    public static void WriteStream([NotNull] this FileSystemPath path, [NotNull] Action<Stream> FWrite)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FWrite == null) throw new ArgumentNullException("FWrite");
      using (var stream = path.OpenFileForWriting())
        FWrite(stream);
    }

    public static Stream OpenFileForWriting([NotNull] this FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      // FileMode.Create truncates an existing file or creates a new one. The sharing flags still
      // let others read, write or delete it meanwhile.
      return path.OpenStream(FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Writes the file-style stream with exclusive access. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FWrite">The write callback.</param>
    public static void WriteStreamExclusive(
      [NotNull] this FileSystemPath path, [InstantHandle, NotNull] Action<Stream> FWrite)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FWrite == null) throw new ArgumentNullException("FWrite");
      using (var stream = path.OpenFileForWritingExclusive())
        FWrite(stream);
    }

    /// <summary>
    /// Opens the file's stream for exclusive writing. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    public static Stream OpenFileForWritingExclusive([NotNull] this FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      // Creates or truncates the file and blocks other writers until the stream is disposed.
      return path.OpenStream(FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    /// <summary>
    /// Writes the file-style Unicode stream with exclusive access. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FWrite">The write callback.</param>
    public static void WriteTextStream([NotNull] this FileSystemPath path, [NotNull] Action<StreamWriter> FWrite)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FWrite == null) throw new ArgumentNullException("FWrite");
      using (var stream = path.OpenFileForWritingExclusive())
      using (var writer = new StreamWriter(stream))
        FWrite(writer);
    }

    /// <summary>
    /// Writes the file-style Unicode stream with exclusive access. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="encoding">encoding to write a file</param>
    /// <param name="FWrite">The write callback.</param>
    public static void WriteTextStream(
      [NotNull] this FileSystemPath path, Encoding encoding, [InstantHandle, NotNull] Action<StreamWriter> FWrite)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FWrite == null) throw new ArgumentNullException("FWrite");
      using (var stream = path.OpenFileForWritingExclusive())
      using (var writer = new StreamWriter(stream, encoding))
        FWrite(writer);
    }

    /// <summary>
    /// Reads the Unicode text file stream. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    /// <param name="encoding"></param>
    public static void ReadTextStream([NotNull] this FileSystemPath path, [NotNull, InstantHandle] Action<StreamReader> FRead, Encoding encoding = null)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReading())
      using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8))
        FRead(reader);
    }

    /// <summary>
    /// Writes the file-style binary stream with exclusive access. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FWrite">The write callback.</param>
    public static void WriteBinaryStream([NotNull] this FileSystemPath path, [InstantHandle, NotNull] Action<BinaryWriter> FWrite)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FWrite == null) throw new ArgumentNullException("FWrite");
      using (var stream = path.OpenFileForWritingExclusive())
      using (var writer = new BinaryWriter(stream))
        FWrite(writer);
    }

    /// <summary>
    /// Reads the binary file stream. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    public static void ReadBinaryStream([NotNull] this FileSystemPath path, [NotNull, InstantHandle] Action<BinaryReader> FRead)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReading())
      using (var reader = new BinaryReader(stream))
        FRead(reader);
    }

    /// <summary>
    /// Reads the binary file stream. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    public static T ReadBinaryStream<T>([NotNull] this FileSystemPath path, [NotNull, InstantHandle] Func<BinaryReader, T> FRead)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReading())
      using (var reader = new BinaryReader(stream))
        return FRead(reader);
    }

    /// <summary>
    /// Adds the specified suffix (simply string) to the specified file or path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="suffix">The suffix.</param>
    /// <returns>The source path with the specified suffix added in case it was not an empty path.</returns>
    [NotNull]
    public static FileSystemPath AddSuffix([NotNull] this FileSystemPath path, [NotNull] string suffix)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (suffix == null) throw new ArgumentNullException("suffix");
      // Plain string concatenation with no separator added. For example, C:\a.txt with suffix
      // ".bak" becomes C:\a.txt.bak.
      return new FileSystemPath(path.FullPath + suffix);
    }

    /// <summary>
    /// Reads the Unicode text file stream. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="FRead">The read callback.</param>
    /// <param name="encoding"></param>
    public static T ReadTextStream<T>([NotNull] this FileSystemPath path, [NotNull, InstantHandle] Func<StreamReader, T> FRead, Encoding encoding = null)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (FRead == null) throw new ArgumentNullException("FRead");
      using (var stream = path.OpenFileForReading())
      using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8))
        return FRead(reader);
    }

    [NotNull]
    public static FileSystemPath ToAbsolutePath(this FileSystemPath @this, FileSystemPath pathBaseForRelatives)
    {
      // An already absolute path is returned without touching the base, so the base is only
      // validated when it is actually needed.
      if (@this.IsAbsolute)
        return @this;

      var result = pathBaseForRelatives.Combine(@this);
      if (!pathBaseForRelatives.IsAbsolute)
        throw new InvalidOperationException("The base absolute path is actually not an absolute path.");
      if (!result.IsAbsolute)
        throw new InvalidOperationException("Failed to produce an absolute path by combining an absolute base path and a relative path.");
      return result;
    }

    /// <summary>
    /// Gets local path of assembly's file.
    /// </summary>
    [NotNull]
    public static FileSystemPath GetPath([NotNull] this System.Reflection.Assembly @this)
    {
      if (@this == null) throw new ArgumentNullException("this");
      // CodeBase is a file URI, and LocalPath turns it into a local path with escapes decoded.
      return new FileSystemPath(new Uri(@this.CodeBase, UriKind.Absolute).LocalPath);
    }

    public static void CopyDirectory([NotNull] this FileSystemPath sourceDirectoryPath, [NotNull] FileSystemPath destinationDirectoryPath,
      bool overwrite = true, ICollection<FileSystemPath> excludes = null)
    {
      if (sourceDirectoryPath == null) throw new ArgumentNullException("sourceDirectoryPath");
      if (destinationDirectoryPath == null) throw new ArgumentNullException("destinationDirectoryPath");
      excludes = excludes ?? EmptyList<FileSystemPath>.InstanceList;

      // The source root is prepended, so its own files are copied along with those of every
      // descendant folder. An excluded folder is skipped by itself; its subfolders are still
      // visited unless they are excluded too.
      foreach (var directoryPath in sourceDirectoryPath.GetChildDirectories("*", PathSearchFlags.RecurseIntoSubdirectories).Prepend(sourceDirectoryPath))
      {
        if (excludes.Contains(directoryPath))
          continue;
        // Mirrors the relative location under the destination. For example, source C:\a, folder
        // C:\a\b\c and destination D:\x produce D:\x\b\c.
        var outputDirectoryPath = destinationDirectoryPath.Combine(directoryPath.ConvertToRelativePath(sourceDirectoryPath));
        if (!outputDirectoryPath.ExistsDirectory)
          outputDirectoryPath.CreateDirectory();
        foreach (var filePath in GetChildFiles(directoryPath))
        {
          if (excludes.Contains(filePath))
            continue;
          // Each folder copies only its direct files, since deeper folders are handled by their
          // own iteration of the outer loop.
          filePath.CopyFile(outputDirectoryPath.Combine(filePath.Name), overwrite);
        }
      }
    }

    /// <summary>
    /// Opens the file's stream for appending. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    public static Stream OpenFileForAppend([NotNull] this FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      // Append mode puts the position at the end of the file and does not allow seeking back
      // before the existing content.
      return path.OpenStream(FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Opens the file's stream for exclusive appending. Not recommended for use with the directories.
    /// </summary>
    /// <param name="path">The path.</param>
    public static Stream OpenFileForAppendExclusive([NotNull] this FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      return path.OpenStream(FileMode.Append, FileAccess.Write, FileShare.Read);
    }

    /// <summary>
    /// Converts <paramref name="specialFolder"/> I/O path to FileSystemPath
    /// </summary>
    /// <returns><see cref="FileSystemPath"/></returns>
    [NotNull]
    public static FileSystemPath ToFileSystemPath(this Environment.SpecialFolder specialFolder)
    {
        var folderPath = Environment.GetFolderPath(specialFolder);

        return new FileSystemPath(folderPath);
    }

    /// <summary>
    /// Creates a new string by concatenating all lines in a text file.
    /// </summary>
    /// <param name="file">The file to read.</param>
    /// <param name="encoding">
    /// If <see cref="Encoding"/> is not specified - UTF-8 encoding is used,
    /// which allows encoding of all characters but does not allow for efficient detection of UTF-16/UTF-32 BOM header.
    /// </param>
    /// <returns>File content.</returns>
    [NotNull]
    public static string ReadAllText([NotNull] this FileSystemPath file, Encoding encoding = null)
    {
      if (file == null) throw new ArgumentNullException("file");
      return file.ReadTextStream(r => r.ReadToEnd(), encoding);
    }

    /// <summary>
    /// Writes content into a file and closes it.
    /// </summary>
    /// <param name="file">The file to write.</param>
    /// <param name="content">The content to write.</param>
    /// <param name="encoding">
    /// If <see cref="Encoding"/> is not specified - UTF-8 encoding is used,
    /// which allows encoding of all characters but does not allow for efficient detection of UTF-16/UTF-32 BOM header.
    /// </param>
    public static void WriteAllText([NotNull] this FileSystemPath file, string content, Encoding encoding = null)
    {
      if (file == null) throw new ArgumentNullException("file");
      // The encoding is resolved to UTF-8 here because the overload taking an encoding passes it
      // straight to StreamWriter.
      file.WriteTextStream(encoding ?? Encoding.UTF8, sw => sw.Write(content));
    }

    /// <summary>
    /// Reads the whole content of a file into array of bytes.
    /// </summary>
    /// <param name="file">The file to read.</param>
    /// <returns>The file content as array of bytes.</returns>
    public static byte[] ReadAllBytes([NotNull] this FileSystemPath file)
    {
      if (file == null) throw new ArgumentNullException("file");
      return file.ReadStream(s =>
      {
        // The whole file is read into a single array, which is limited to int.MaxValue bytes, so
        // larger files are rejected before any allocation.
        var length = s.Length;
        if (length > int.MaxValue)
          throw new IOException("too long file: " + file);
        var remaining = (int)length;
        var offset = 0;
        var bytes = new byte[remaining];
        // Stream.Read may return fewer bytes than requested, so reading loops until the array is
        // full. A zero-byte read before that means the file shrank after Length was taken.
        while (remaining > 0)
        {
          var read = s.Read(bytes, offset, remaining);
          if (read == 0)
            throw new EndOfStreamException();
          offset += read;
          remaining -= read;
        }
        return bytes;
      });
    }

    /// <summary>
    /// Writes array of bytes into a file.
    /// </summary>
    /// <param name="file">The file to write.</param>
    /// <param name="bytes">The bytes to write.</param>
    public static void WriteAllBytes([NotNull] this FileSystemPath file, byte[] bytes)
    {
      if (file == null) throw new ArgumentNullException("file");
      file.WriteStreamExclusive(s => s.Write(bytes));
    }

    /// <summary>
    /// Ensures that there are no <see cref="FileAttributes.ReadOnly"/> flags on a given file.
    /// </summary>
    /// <param name="fsp">The file path.</param>
    public static void EnsureWritable([NotNull] this FileSystemPath fsp)
    {
      if (fsp == null) throw new ArgumentNullException("fsp");
      if (fsp.ExistsFile)
      {
        var attributes = fsp.GetAttributes();
        // Writes the attributes back only when the flag is set, keeping all other attributes as
        // they were.
        if ((attributes & FileAttributes.ReadOnly) != 0)
          fsp.SetAttributes(attributes & ~FileAttributes.ReadOnly);
      }
    }

    /// <summary>
    /// Gets the attributes/flags of a file or folder in form of <see cref="FileAttributes"/>.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>The <see cref="FileAttributes"/> of the file or <c>0</c> in case of I/O error.</returns>
    public static FileAttributes TryGetAttributes([NotNull] this FileSystemPath filePath)
    {
      if (filePath == null) throw new ArgumentNullException("filePath");
      var attributes = Kernel32Dll.GetFileAttributesW(filePath.FileAccessPath);
      // GetFileAttributesW returns 0xFFFFFFFF (INVALID_FILE_ATTRIBUTES) on failure; this is mapped
      // to 0 so callers can test flags without handling errors.
      return attributes == uint.MaxValue ? (FileAttributes)0 : (FileAttributes)attributes;
    }

    /// <summary>
    /// Deletes a file or a folder (recursively).
    /// </summary>
    /// <param name="path">The file or folder path.</param>
    public static void Delete(this FileSystemPath path)
    {
      // DeleteFile reports through the out flag when the path turned out to be a directory. Only
      // in that case is the recursive directory deletion run, so a single call works for both
      // files and folders.
      bool isActuallyDirectory;
      path.DeleteFile(out isActuallyDirectory);
      if (isActuallyDirectory) DeleteDirectory(path);
    }

    /// <summary>
    /// Deletes depth-first: subfolders first, then files, then the folder itself, because the final
    /// delete is non-recursive and needs an empty folder. Each file and folder delete gets one
    /// retry on IOException, and any remaining failure aborts the whole walk.
    /// </summary>
    private static void DeleteDirectory(FileSystemPath path)
    {
      // deleting the subfolders (recursively) & the child files
      foreach (var childDirPath in path.GetChildDirectories())
        DeleteDirectory(childDirPath);

      foreach (var childFilePath in path.GetChildFiles())
        IOOperationWithRetry(childFilePath.Delete);

      // deleting this folder, which should be empty by now. If not - exception
      IOOperationWithRetry(path.DeleteDirectoryNonRecursive);
    }

    /// <summary>
    /// Runs the action once and, on IOException only, waits 30 ms and runs it exactly once more. A
    /// second failure, or any other exception type, reaches the caller unchanged. The action must
    /// tolerate being run twice.
    /// </summary>
    private static void IOOperationWithRetry([NotNull] Action action)
    {
      try
      {
        action(); // first try
      }
      catch (IOException) // file is used by someone
      {
        // Gives another process holding the file a short moment to release it before the single
        // retry.
        Thread.Sleep(30);
        action(); // retry, if failed, exception will bubble up
      }
    }

    /// <summary>
    /// Deletes the children of the directory (recursively if folders).
    /// </summary>
    /// <param name="path">The directory path.</param>
    public static void DeleteChildren([NotNull] this FileSystemPath path)
    {
      // Does nothing when the folder is missing. The folder itself is kept, and only its contents
      // are removed.
      if (!path.ExistsDirectory) return;

      // deleting the subfolders (recursively)
      foreach (var childDirPath in path.GetChildDirectories())
        DeleteDirectory(childDirPath);

      // Child files go through Delete, which also handles an entry that turns out to be a
      // directory, but direct file deletes here get no retry.
      foreach (var childFilePath in path.GetChildFiles())
        Delete(childFilePath);
    }

    /// <summary>
    /// Deletes the children of the directory or a file, considering <see cref="FileAttributes.ReadOnly"/>, for example.
    /// </summary>
    /// <param name="path">The directory path.</param>
    /// <returns>True in case a call fully complete successfully, false in case of any failure.</returns>
    public static bool CleanUpChildren([NotNull] this FileSystemPath path)
    {
      // A missing folder counts as fully cleaned.
      if (!path.ExistsDirectory) return true;
      // Uses the non-short-circuit & so every child directory is still cleaned up after an earlier
      // one fails; with && the first failure would skip all remaining siblings. The result is
      // false if any child failed.
      var allDeleted = path.GetChildDirectories().Aggregate(true, (current, childDirectory) => current & CleanUpDirectory(childDirectory));
      foreach (var childFilePath in path.GetChildFiles())
        try
        {
          Delete(childFilePath);
        }
        catch
        {
          allDeleted = false;
        }
      return allDeleted;
    }

    private static bool CleanUpDirectory([NotNull] FileSystemPath path)
    {
      if (!path.ExistsDirectory) return true;
      // Uses & rather than && so a failure in one subtree does not stop cleanup of its siblings.
      // Each subtree still removes whatever it can, and the failure is reported only through the
      // returned flag.
      var allDeleted = path.GetChildDirectories().Aggregate(true, (current, childDirectory) => current & CleanUpDirectory(childDirectory));
      foreach (var childFilePath in path.GetChildFiles())
        try
        {
          Delete(childFilePath);
        }
        catch
        {
          allDeleted = false;
        }
      // Removes this folder only after its children have been attempted. If any child survived,
      // the non-recursive delete throws, and this reports false instead of letting the exception
      // propagate.
      try
      {
        IOOperationWithRetry(path.DeleteDirectoryNonRecursive);
      }
      catch
      {
        allDeleted = false;
      }
      return allDeleted;
    }
  }
}
