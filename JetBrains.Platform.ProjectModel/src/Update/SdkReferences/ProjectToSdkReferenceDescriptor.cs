/*
 * Describes an SDK reference by name and manifest path and, on request, reads the manifest to
 * build an SDK reference for a project through an injected factory. A manifest that yields no
 * module info gives null, and any exception during creation is logged and also turned into null.
 * Equality and hashing use only the manifest path; the name serves only as the ToString text.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update.SdkReferences
{
  public class ProjectToSdkReferenceDescriptor : IProjectReferenceDescriptor, ISdkReferenceToken
  {
    private readonly string mySdkName;
    [NotNull]
    private readonly FileSystemPath mySdkManifestPath;
    [NotNull]
    private readonly SdkReferenceFactory mySdkReferenceFactory;

    public ProjectToSdkReferenceDescriptor([NotNull] SdkReferenceFactory sdkReferenceFactory, string sdkName, string sdkManifestPath)
    {
      mySdkName = sdkName;
      // Stored as a FileSystemPath, so equality and hashing go through that type rather than the
      // raw string.
      mySdkManifestPath = new FileSystemPath(sdkManifestPath);
      mySdkReferenceFactory = sdkReferenceFactory;
    }

    public IProjectToModuleReference CreateProjectReference(IProject project)
    {
      try
      {
        // The manifest is parsed from its full path; a null result means no usable SDK info.
        var skdInfo = GetSdkModuleInfo(mySdkManifestPath.FullPath);

        if (skdInfo == null)
          return null;

        var nestedAssemblyReferences = new List<IProjectToAssemblyReference>();
        foreach (var assemblyFilePath in skdInfo.NestedAssemblies)
        {
          var projectToAssemblyReference = ProjectToAssemblyReference.CreateFromLocation(project, assemblyFilePath);
          nestedAssemblyReferences.Add(projectToAssemblyReference);
        }

        // The factory receives the project and the parsed manifest info.
        return mySdkReferenceFactory.CreateSdkReference(project, skdInfo);
      }
      catch (Exception ex)
      {
        // Logs the stack trace and swallows the exception, so callers see the same null as for a
        // missing manifest.
        Logger.LogMessage("An error occured while creating sdk reference. Stack Trace: {0}", ex.StackTrace);

        return null;
      }
    }

    [CanBeNull]
    private SdkModuleInfo GetSdkModuleInfo(string sdkManifestPath)
    {
      return SdkModuleUtil.GetSdkModuleInfoFromManifest(sdkManifestPath);
    }

    protected bool Equals(ProjectToSdkReferenceDescriptor other)
    {
      return Equals(mySdkManifestPath, other.mySdkManifestPath);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Compares runtime types, so a derived descriptor equals only instances of its own exact
      // type.
      if (obj.GetType() != GetType()) return false;
      return Equals((ProjectToSdkReferenceDescriptor) obj);
    }

    public override int GetHashCode()
    {
      return mySdkManifestPath != null ? mySdkManifestPath.GetHashCode() : 0;
    }

    /// <summary>
    /// Returns the SDK name, which plays no part in equality.
    /// </summary>
    public override string ToString()
    {
      return mySdkName;
    }
  }
}
