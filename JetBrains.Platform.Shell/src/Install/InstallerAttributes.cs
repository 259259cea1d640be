/*
 * Declares the attributes that mark installer classes and describe extra files to install.
 * InstallerAttributeBase stores the InstallerVsVersionAffinity value that StaticInstallerAttribute
 * and TypeAttributeInstallerAttribute pass to it. TypeAttributeInstallerAttribute also names the
 * attribute type its class installs and refuses a null type.
 * InstallFromReferencesDirectoryAttribute carries an id, a target root, relative target and source
 * folders, and a recursion flag.
 */
using System;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Application.Install
{
  // We sometimes desire to install into our product's installation folder one or more resource files which are located
  // in the subfolder of the project's references directory. An install attribute class would provide the needed
  // configuration for custom attribute based installation instances.
  public class InstallFromReferencesDirectoryAttribute : Attribute
  {
    public enum Recursive
    {
      No,
      Yes
    }

    public string Id { get; private set; }
    public InstallationTargetDirRoot TargetRoot { get; private set; }

    [NotNull]
    public FileSystemPath TargetRelativeDir { get; private set; }

    [NotNull]
    public FileSystemPath SourceRelativeDir { get; private set; }
    public bool IsRecursive { get; private set; }

    /// <summary>
    /// Both path strings are converted to FileSystemPath at once. Every Recursive value other than
    /// No, which here means Yes, sets IsRecursive to true.
    /// </summary>
    public InstallFromReferencesDirectoryAttribute ([NotNull] string id,
      InstallationTargetDirRoot targetroot, [NotNull] string sTargetRelativeDir, [NotNull] string sSourceRelativeDir,
      Recursive recursive)
    {
      Id = id;
      TargetRoot = targetroot;
      TargetRelativeDir = new FileSystemPath (sTargetRelativeDir);
      SourceRelativeDir = new FileSystemPath (sSourceRelativeDir);
      IsRecursive = (recursive != Recursive.No);
    }
  }
}
namespace JetBrains.Application.Install
{
  /// <summary>
  /// Only classes can carry it, and the BaseTypeRequired annotation expects them to implement
  /// IStaticInstaller. MeansImplicitUse keeps such classes from being reported as unused.
  /// </summary>
  [AttributeUsage (AttributeTargets.Class)]
  [MeansImplicitUse]
  [BaseTypeRequired (typeof(IStaticInstaller))]
  public class StaticInstallerAttribute : InstallerAttributeBase
  {
    public StaticInstallerAttribute (InstallerVsVersionAffinity vsversionaffinity) : base (vsversionaffinity) {}
  }
}

namespace JetBrains.Application.Install
{
  public abstract class InstallerAttributeBase : Attribute
  {
    private readonly InstallerVsVersionAffinity myVsVersionAffinity;

    /// <summary>
    /// Stores the affinity once. It is read back through VsVersionAffinity and never changed.
    /// </summary>
    public InstallerAttributeBase (InstallerVsVersionAffinity vsVersionAffinity)
    {
      myVsVersionAffinity = vsVersionAffinity;
    }

    public InstallerVsVersionAffinity VsVersionAffinity
    {
      get { return myVsVersionAffinity; }
    }
  }
}
namespace JetBrains.Application.Install
{
  using System;
  using JetBrains.Annotations;

  /// <summary>
  /// This attribute maps a given type attribute to an installer.
  /// </summary>
  [AttributeUsage (AttributeTargets.Class)]
  [MeansImplicitUse]
  [BaseTypeRequired (typeof (ITypeAttributeInstaller))]
  public class TypeAttributeInstallerAttribute : InstallerAttributeBase
  {
    private readonly Type myAttributeToInstall;

    public TypeAttributeInstallerAttribute (
      [NotNull] Type typeAttributeToInstall,
      InstallerVsVersionAffinity vsversionaffinity) : base (vsversionaffinity)
    {
      // Fails at construction, so every instance carries a non-null AttributeToInstall.
      if (typeAttributeToInstall == null)
        throw new ArgumentNullException ("typeAttributeToInstall");

      myAttributeToInstall = typeAttributeToInstall;
    }

    public Type AttributeToInstall
    {
      get { return myAttributeToInstall; }
    }
  }
}
