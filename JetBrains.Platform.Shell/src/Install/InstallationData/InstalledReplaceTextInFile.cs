using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Install.InstallationData
{
  // The instance of this type is a description of an original, distributed file
  // which was transformed during installation from its original content into new
  // content, using the functionality of the built-in REPLACETEXTINFILE installer.
  public class InstalledReplaceTextInFile : InstalledFileItemBase, IEquatable<InstalledReplaceTextInFile>
  {
    /// <summary>
    /// Only Utf8 and Utf16le can be resolved to a text encoding; Undefined is the default value and
    /// is rejected by AssertValid and ResolveEncoding.
    /// </summary>
    public enum FileTextEncoding
    {
      Undefined,
      Utf8,
      Utf16le
    }
    public enum StandardMacros
    {
      InstallDirBackslashTerminated,
      InstallDirBackslashTerminatedWithBackslashesDoubled
    }

    // This property defines the root directory for original and transformed file paths.
    public InstallationTargetDirRoot OriginalRoot { get; set; }
    // This property defines directory part of a relative path to the original file.
    public FileSystemPath OriginalDir { get; set; }
    // This property defines file name part of a relative path to the original file.
    public string OriginalName { get; set; }

    // This property defines text encoding (with or without byte order mark, preamble)
    // of a file which is supposed to be transformed from its original, distributed,
    // content into new (transformed) content.
    public FileTextEncoding Encoding { get; set; }

    /// <summary>
    /// Throws InvalidOperationException on the first missing or invalid field, after the base
    /// checks have passed.
    /// </summary>
    public override void AssertValid ()
    {
      base.AssertValid ();

      try
      {
        if (OriginalDir == null)
          throw new InvalidOperationException ("The relative path to the original file's folder must be specified.");

        if (StringUtil.IsEmpty (OriginalName))
          throw new InvalidOperationException ("The local name of the original file must be specified.");

        // A cast integer outside the declared members fails here, before the Undefined check, so
        // the message names the raw value.
        if (!EnumEx.GetValues <FileTextEncoding> ().Contains (Encoding))
          throw new InvalidOperationException (string.Format ("Unknown encoding value {0}.", Encoding));

        // Undefined is a declared member, so it passes the previous check and has to be rejected
        // separately.
        if (Encoding == FileTextEncoding.Undefined)
          throw new InvalidOperationException ("The file encoding must be specified.");
      }
      catch (Exception)
      {
        throw;
      }
    }

    public static bool operator == ([CanBeNull] InstalledReplaceTextInFile left, [CanBeNull] InstalledReplaceTextInFile right)
    {
      return object.Equals (left, right);
    }

    public static bool operator != ([CanBeNull] InstalledReplaceTextInFile left, [CanBeNull] InstalledReplaceTextInFile right)
    {
      return !object.Equals (left, right);
    }

    public bool Equals ([CanBeNull] InstalledReplaceTextInFile other)
    {
      if (ReferenceEquals (null, other))
        return false;

      if (ReferenceEquals (this, other))
        return true;

      return base.Equals (other) &&
        Equals (OriginalRoot, other.OriginalRoot) && 
        Equals (OriginalDir, other.OriginalDir) && 
        string.Equals (OriginalName, other.OriginalName) && 
        Equals (Encoding, other.Encoding);
    }

    /// <summary>
    /// The exact type test makes an instance of a derived type never equal to this type, which
    /// keeps equality symmetric.
    /// </summary>
    public override bool Equals ([CanBeNull] object obj)
    {
      if (ReferenceEquals (null, obj))
        return false;

      if (ReferenceEquals (this, obj))
        return true;

      if (obj.GetType () != typeof (InstalledReplaceTextInFile))
        return false;

      return Equals ((InstalledReplaceTextInFile) obj);
    }

    /// <summary>
    /// Uses the same fields as Equals, so equal instances always hash alike; null paths and names
    /// contribute 0.
    /// </summary>
    public override int GetHashCode ()
    {
      int result = base.GetHashCode ();
      result = (result * 397) ^ OriginalRoot.GetHashCode ();
      result = (result * 397) ^ (OriginalDir != null ? OriginalDir.GetHashCode () : 0);
      result = (result * 397) ^ (OriginalName != null ? OriginalName.GetHashCode () : 0);
      result = (result * 397) ^ Encoding.GetHashCode ();

      return result;
    }

    /// <summary>
    /// Yields text such as "$(InstallDirBackslashTerminated)", since the enum converts to its
    /// member name.
    /// </summary>
    [NotNull]
    public static string FormatMacroReference (StandardMacros macro)
    {
      return "$(" + macro + ")";
    }
    
    [NotNull]
    public static System.Text.Encoding ResolveEncoding (FileTextEncoding encoding)
    {
      switch (encoding)
      {
        case FileTextEncoding.Undefined:
          throw new ArgumentOutOfRangeException ("encoding", encoding, "The encoding must have been defined.");
        case FileTextEncoding.Utf8:
          return System.Text.Encoding.UTF8;
        case FileTextEncoding.Utf16le:
          // Encoding.Unicode is little-endian UTF-16, matching Utf16le.
          return System.Text.Encoding.Unicode;
        default:
          throw new ArgumentOutOfRangeException ("encoding", encoding, "Unexpected encoding value.");
      }
    }
  }
}
