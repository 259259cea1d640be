/*
 * Assembly-level attribute, allowed several times per assembly, that BindingRedirectionsInstaller
 * reads to produce a binding-redirection config file. It names the output file and optionally a
 * source config to start from.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Install.InstallationData;

namespace JetBrains.Application.Install
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class InstallBindingRedirectionsConfigFileAttribute : Attribute
  {
    [CanBeNull]
    private readonly string mySourceRelativePath;
    private readonly InstallationSourceDirRoot2 mySourceRoot;
    [NotNull]
    private readonly String myTargetConfigFileName;

    /// <summary>
    /// With this overload no source file is loaded, so the config starts empty and the
    /// ProductBinariesDir root passed on is not used for lookup.
    /// </summary>
    public InstallBindingRedirectionsConfigFileAttribute([NotNull] String sTargetConfigFileName)
      : this(sTargetConfigFileName, InstallationSourceDirRoot2.ProductBinariesDir, null)
    {
    }

    /// <summary>
    /// sSourceRelativePath is resolved under sourceroot and must match exactly one existing file
    /// when the config is loaded. Null means start from an empty document.
    /// </summary>
    public InstallBindingRedirectionsConfigFileAttribute([NotNull] String sTargetConfigFileName, InstallationSourceDirRoot2 sourceroot, [CanBeNull] String sSourceRelativePath)
    {
      if (sTargetConfigFileName == null)
        throw new ArgumentNullException("sTargetConfigFileName");

      myTargetConfigFileName = sTargetConfigFileName;

      mySourceRoot = sourceroot;
      mySourceRelativePath = sSourceRelativePath;
    }

    [CanBeNull]
    public string SourceRelativePath
    {
      get { return mySourceRelativePath; }
    }

    public InstallationSourceDirRoot2 SourceRoot
    {
      get { return mySourceRoot; }
    }

    [NotNull]
    public string TargetConfigFileName
    {
      get { return myTargetConfigFileName; }
    }
  }
}
