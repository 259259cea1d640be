/*
 * Abstract base for per-platform knowledge. Derived classes list platform infos, map compile-time
 * platform IDs to run-time ones, locate the global assembly cache folders, classify assemblies and
 * dump their state. The base itself holds only the framework detection helper and a few well-known
 * assembly-name constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.ProjectModel.impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public abstract class PlatformManager
  {
    public const string MicrosoftVisualBasic = "Microsoft.VisualBasic";
    public const string MicrosoftCSharp = "Microsoft.CSharp";
    public const string Mscorlib = "mscorlib";
    public const string SystemCore = "System.Core";
    public const string System = "System";
    public const string Windows = "Windows";

    protected PlatformManager(IFrameworkDetectionHelper frameworkDetectionHelper)
    {
      FrameworkDetectionHelper = frameworkDetectionHelper;
    }

    public IFrameworkDetectionHelper FrameworkDetectionHelper { get; private set; }

    public abstract PlatformInfo GetDefaultPlatformInfo();

    public abstract IEnumerable<PlatformInfo> GetAllPlatformInfos();

    /// <summary>
    /// Per the annotations, both the id argument and the result may be null, while
    /// GetAssemblyPlatformId must never return null.
    /// </summary>
    [CanBeNull]
    public abstract PlatformInfo GetPlatformInfo([CanBeNull] PlatformID id);

    public abstract FileSystemPath GacPath { get; }
    public abstract FileSystemPath Gac40Path { get; }
    public abstract PlatformID GetRunTimePlatformId(PlatformID compileTimePlatformId);
    [NotNull]
    public abstract PlatformID GetAssemblyPlatformId(FileSystemPath assemblyPath);
    public abstract void Dump(TextWriter writer, FileSystemPath rootPath = null, FileSystemPath replacePath = null);
    public abstract bool IsFrameworkAssembly(FileSystemPath fileSystemPath);
  }
}
