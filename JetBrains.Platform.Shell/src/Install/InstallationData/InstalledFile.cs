using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Lazy;

namespace JetBrains.Application.Install.InstallationData
{
  /// <summary>
  /// Represents an installed file.
  /// </summary>
  public sealed class InstalledFile : InstalledFileItemBase, IEquatable<InstalledFile>, IComparable<InstalledFile>
  {
    /// <summary>
    /// The property bag is created on first access and tied to the eternal lifetime, so it is never
    /// released with any scope.
    /// </summary>
    public readonly JetBrains.Util.Lazy.Lazy<PropertyBag> Metadata = Lazy.Of(() => new PropertyBag(EternalLifetime.Instance, null));

    /// <summary>
    /// Initializes a new, empty instance of the InstalledFile class.
    /// </summary>
    public InstalledFile()
    {
    } // ctor

    /// <summary>
    /// Initializes a new InstalledFile class, with the given <see cref="JetBrains.Application.Install.InstallationData.InstalledFileItemBase.TargetName"/> and given <see cref="SourceName"/>.
    /// </summary>
    /// <param name="name">
    /// <see cref="JetBrains.Application.Install.InstallationData.InstalledFileItemBase.TargetName"/></param>
    /// <param name="name"><see cref="SourceName"/></param>
    public InstalledFile([NotNull] string name) : this(name, name)
    {
      if (name == null) throw new ArgumentNullException("name");
    } // ctor

    /// <summary>
    /// Initializes a new InstalledFile class, with the given <see cref="JetBrains.Application.Install.InstallationData.InstalledFileItemBase.TargetName"/> and given <see cref="SourceName"/>.
    /// </summary>
    /// <param name="sSourceName"> A file mask, or simply a file name, which can either be an absolute file path or a path relative to some relative path in <see cref="JetBrains.Application.Install.InstallationData.InstallationData.FileBackups"/>. </param>
    /// <param name="sTargetName"> A file name or subdirectory name. If a file name, the file can be physical file name or one of the mask. </param>
    public InstalledFile([NotNull] string sSourceName, [NotNull] string sTargetName) : base(sTargetName)
    {
      if (sSourceName == null) throw new ArgumentNullException("sSourceName");
      SourceName = sSourceName;
    } // ctor

    /// <summary>
    /// The path(es) to be copied in case we deal with a file rather than a directory entry. <br />
    /// Matched against the list of files, the <see cref="InstallationData"/> has copies from. <br />
    /// Also see: <see cref="JetBrains.Application.Install.InstallationData.InstalledFileItemBase.TargetName"/> <br />
    /// Cannot say with absolute certainty, if the renaming and the use of file masks are mutually exclusive, 
    /// but the key resultant observation is that renaming can be used with <see cref="SourceName"/>s with file 
    /// masks as long as <see cref="GetFilesByMask"/> returns only one file.
    /// </summary>
    [CanBeNull]
    public string SourceName { get; set; }

    /// <summary>
    /// Determines whether two specified instances of <see cref="InstalledFile"/> are equal.
    /// </summary>
    /// <returns>
    /// true if <paramref name="left"/> and <paramref name="right"/> represent the same value; otherwise, false.
    /// </returns>
    public static bool operator ==(InstalledFile left, InstalledFile right)
    {
      return Equals(left, right);
    } // ==

    /// <summary>
    /// Determines whether two specified instances of <see cref="InstalledFile"/> are not equal.
    /// </summary>
    /// <returns>
    /// true if <paramref name="left"/> and <paramref name="right"/> do not represent the same value; otherwise, false.
    /// </returns>
    public static bool operator !=(InstalledFile left, InstalledFile right)
    {
      return !Equals(left, right);
    } // !=

    /// <summary>
    /// Returns a list of files expanding the mask in the <see cref="SourceName"/> and pruning 
    /// the ones that do not meet <see cref="JetBrains.Application.Install.InstallationData.InstalledFileItemBase.AcceptPredicate"/>, if it is not <c>
    /// null</c>.
    /// </summary>
    /// <param name="pathSourceDir">Source directory where the files reside. <br />
    /// No matter if you use RetrieveSettingsDir, pathBase or something else.
    /// </param>
    /// <returns>
    /// A list of files with their targets.
    /// </returns>
    /// <throws cref="System.InvalidOperationException"><see cref="SourceName"/> is null.</throws>
    /// <exception cref="System.InvalidOperationException">Thrown if <see cref="SourceName"/> is empty</exception>
    [NotNull]
    public List<JetTuple<FileSystemPath, string>> GetFilesByMask([NotNull] FileSystemPath pathSourceDir)
    {
      if (pathSourceDir == null) throw new ArgumentNullException("pathSourceDir");
      // A null source name is reported here; an empty one is reported by AssertValid.
      if (SourceName == null) throw new InvalidOperationException("The source name must not be empty on the file.");

      AssertValid();

      // The source name is passed as a search mask, so it may match several files.
      var files = pathSourceDir.GetChildFiles(SourceName).ToList();

      if (files.Count == 0)
      {
        var ex = new InvalidOperationException(string.Format("There are no files matching the “{0}” mask in the source folder “{1}”.", SourceName, pathSourceDir.FullPath));
        throw ex;
      }
      // A target name renames the file, so it is allowed only when exactly one file matches.
      if (files.Count > 1 && !StringUtil.IsEmpty(TargetName))
      {
        var ex = new InvalidOperationException(string.Format("There are {2} files matching the “{0}” mask in the source folder “{1}”, in which case it's illegal to specify a target name for the file.", SourceName, pathSourceDir.FullPath, files.Count));
        throw ex;
      }

      // With no target name, each file keeps its own name in the target folder.
      return files.Select(file => JetTuple.Of(file, !StringUtil.IsEmpty(TargetName) ? TargetName : file.Name)).ToList();
    } // GetFilesByMask

    /// <summary>
    /// When an exception happens during <see cref="GetFilesByMask"/>, this must provide 
    /// additional debugging information.
    /// </summary>
    private void AddExceptionData(Exception ex)
    {
    } // AddExceptionData

    /// <summary>
    /// <see cref="JetBrains.Application.Install.InstallationData.InstalledFileItemBase.AssertValid"/>
    /// </summary>
    public override void AssertValid()
    {
      base.AssertValid();
      if (StringUtil.IsEmpty(SourceName))
        throw new InvalidOperationException("The source name must be specified.");
    }

    /// <summary>
    /// Determines whether the specified object is an <see cref="InstalledFile"/> equal to this instance.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      if (!(obj is InstalledFile))
        return false;
      return Equals((InstalledFile) obj);
    } // Equals

    /// <summary>
    /// Returns the hash code for this object. 
    /// The hash code combines the hash code implemented in the parent class and the hash code 
    /// of the <see cref="SourceName"/>.
    /// </summary>
    /// <returns>
    /// The hash code for this object.
    /// </returns>
    /// <seealso cref="InstalledFileItemBase.GetHashCode"/>
    public override int GetHashCode()
    {
      // Multiplying by 397 before the XOR keeps swapped base and source hashes from cancelling
      // each other. A null source name hashes like an empty one.
      return base.GetHashCode() * 397 ^ (SourceName ?? "").GetHashCode();
    } // GetHashCode

    /// <summary>
    /// Returns a string representation of the <see cref="InstalledFile"/>
    /// </summary>
    public override string ToString()
    {
      return string.Format("SourceName: {0}, TargetName: {1}", SourceName.QuoteIfNeeded(), TargetName.QuoteIfNeeded());
    } // ToString

    #region IComparable

    int IComparable<InstalledFile>.CompareTo(InstalledFile other)
    {
      // Files sort by source name first, with null treated as empty, and the base comparison
      // breaks ties.
      var result = (SourceName ?? "").CompareTo(other.SourceName ?? "");
      if (result != 0)
        return result;
      result = ((IComparable<InstalledFileItemBase>) this).CompareTo(other);
      if (result != 0)
        return result;
      return 0;
    } // CompareTo

    #endregion

    #region IEquatable

    /// <summary>
    /// Determines whether the specified <see cref="InstalledFile"/> instance is equal to this instance of <see cref="InstalledFile"/>.
    /// </summary>
    /// <returns>true if the specified <see cref="InstalledFile"/> is equal to this instance of <see cref="InstalledFile"/>; otherwise, false.</returns>
    public bool Equals(InstalledFile other)
    {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // Equality needs both the same source name and equal base fields, which matches GetHashCode.
      return Equals(other.SourceName, SourceName) && ((IEquatable<InstalledFileItemBase>) this).Equals(other);
    } // Equals

    #endregion
  } // class InstalledFile
}
