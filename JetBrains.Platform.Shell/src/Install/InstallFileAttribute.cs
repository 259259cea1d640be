/*
 * Assembly-level attribute, allowed several times per assembly, that FileInstaller reads to
 * install files. It carries an id, a source root with a relative path that may match several
 * files, and a target root with a relative directory.
 */
using System;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;

namespace JetBrains.Application.Install
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class InstallFileAttribute : Attribute
  {
    private readonly String myId;
    private readonly String mySourceRelativePath;
    private readonly InstallationSourceDirRoot2 mySourceRoot;
    private readonly FileSystemPath myTargetRelativeDir;
    private readonly InstallationTargetDirRoot myTargetRoot;

    /// <summary>
    /// All three strings are required to be non-null. The target directory is converted to a
    /// FileSystemPath once, at construction, while the source path stays a raw string for later
    /// resolution.
    /// </summary>
    public InstallFileAttribute(String id, InstallationTargetDirRoot targetroot, String sTargetRelativeDir, InstallationSourceDirRoot2 sourceroot, String sSourceRelativePath)
    {
      if (sTargetRelativeDir == null)
        throw new ArgumentNullException("sTargetRelativeDir");
      if (sSourceRelativePath == null)
        throw new ArgumentNullException("sSourceRelativePath");
      if (id == null)
        throw new ArgumentNullException("id");

      myTargetRoot = targetroot;
      myId = id;
      myTargetRelativeDir = new FileSystemPath(sTargetRelativeDir);

      mySourceRoot = sourceroot;
      mySourceRelativePath = sSourceRelativePath;
    }

    public String Id
    {
      get { return myId; }
    }

    /// <summary>
    /// May match several files, but FileInstaller requires all of them to lie in the same
    /// directory.
    /// </summary>
    public String SourceRelativePath
    {
      get { return mySourceRelativePath; }
    }

    public InstallationSourceDirRoot2 SourceRoot
    {
      get { return mySourceRoot; }
    }

    public FileSystemPath TargetRelativeDir
    {
      get { return myTargetRelativeDir; }
    }

    public InstallationTargetDirRoot TargetRoot
    {
      get { return myTargetRoot; }
    }
  }
}
