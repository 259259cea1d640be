/*
 * Describes one tracking request: a path, whether it is a directory, whether tracking is
 * recursive, and a validity flag that Invalidate clears. The parent directory and an upper-cased
 * name are computed once at construction for internal use. Equality and hashing cover the path,
 * both flags and the validity flag.
 */
using System.IO;
using JetBrains.Util;

namespace JetBrains.Application.FileSystemTracker
{
	/// <summary>This cookie can later be used to unsubscribe</summary>
	public class FileSystemTrackerRequestCookie
	{
		private readonly FileSystemPath myPath;
    private readonly FileSystemPath myPathDirectory;
    private readonly string myCanonicalName;

    private readonly bool myIsDirectory;
    private readonly bool myIsRecursive;

		internal FileSystemTrackerRequestCookie(FileSystemPath pathToTrack, bool isDirectory, bool isRecursive)
		{
			myPath = pathToTrack;
      myIsDirectory = isDirectory;
      myIsRecursive = isRecursive;

      IsValid = true;
      
      myPathDirectory = myPath.Directory;
      // ToUpperInvariant gives names that differ only in case the same CanonicalName.
      myCanonicalName = myPath.Name.ToUpperInvariant();
		}

    public bool IsValid { get; internal set; }
	  public bool IsRecursive { get { return myIsRecursive; } }
    internal void Invalidate() { IsValid = false; }

		public FileSystemPath Path { get { return myPath; } }
    internal FileSystemPath PathDirectory { get { return myPathDirectory; } }
    internal string CanonicalName { get { return myCanonicalName; } }
    public bool IsDirectory { get { return myIsDirectory; } }

	  public void Dump(TextWriter writer, FileSystemPath volatilePrefix)
	  {
	    // With a volatile prefix the path is written relative to it; otherwise it is written in
	    // full.
	    writer.WriteLine("FileSystemTrackerRequestCookie: (path:'{0}' isRecursive:{1} isDirectory:{2})", volatilePrefix == null ? myPath : myPath.ConvertToRelativePath(volatilePrefix), myIsRecursive, IsDirectory);
	  }

    #region eq/hashcode
    public bool Equals(FileSystemTrackerRequestCookie obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Validity is part of equality, so after Invalidate a cookie no longer equals an otherwise
      // identical valid one, and its hash changes too.
      return obj.myPath.Equals(myPath) && obj.myIsDirectory.Equals(myIsDirectory) && obj.myIsRecursive.Equals(myIsRecursive) && obj.IsValid.Equals(IsValid);
    }

	  public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // An exact type check, so an instance of a derived type never equals this type.
      if (obj.GetType() != typeof (FileSystemTrackerRequestCookie)) return false;
      return Equals((FileSystemTrackerRequestCookie) obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Combines the same four values as Equals using the multiplier 397; unchecked lets the
        // products wrap instead of throwing.
        int result = myPath.GetHashCode();
        result = (result*397) ^ myIsDirectory.GetHashCode();
        result = (result*397) ^ myIsRecursive.GetHashCode();
        result = (result*397) ^ IsValid.GetHashCode();
        return result;
      }
    }
    #endregion
  }
}
