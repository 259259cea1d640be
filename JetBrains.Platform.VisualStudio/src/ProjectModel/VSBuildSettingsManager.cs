/*
 * Reads a Visual Studio project's build settings and active configuration through COM automation
 * and copies them into the project model's IProjectProperties. FillProjectProperties first
 * refreshes the imported namespaces, then tries the typed browse object (ProjectProperties2 with
 * ProjectConfigurationProperties3). Only if that path returns false does it enumerate the EnvDTE
 * project and configuration properties by name. Both paths build a C#, VB or other configuration,
 * derive the output assembly path, fill a missing assembly short name from that path, and store
 * the configuration as the active one. Failures while reading individual COM properties are logged
 * or dropped and turned into a false result. Separately, RefreshMscorlibReference adds an mscorlib
 * assembly reference under the shell's read and write locks when the active C# configuration needs
 * one.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Shell.Interop;

using JetBrains.Annotations;

using JetBrains.Application;
using JetBrains.Application.Progress;

using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Build;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Impl.Build;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.CSharp;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.ProjectModel.Properties.VB;
using JetBrains.ProjectModel.Transaction;

using JetBrains.Util;

using JetBrains.VsIntegration.Interop.Declarations.VsShell;

using Logger=JetBrains.Util.Logger;

#endregion

namespace JetBrains.VsIntegration.ProjectModel
{
  [SolutionInstanceComponent]
  public class VSBuildSettingsManager
  {
    #region Fields

    private readonly ISolution mySolution;
    /// <summary>
    /// Shell lock provider: RefreshMscorlibReference inspects the project under its read lock and
    /// changes it under its write lock.
    /// </summary>
    private readonly IShellLocks myLocks;
    /// <summary>
    /// Supplies the PlatformInfo whose MscorlibPath becomes the location of the added mscorlib
    /// reference.
    /// </summary>
    private readonly PlatformManager myPlatformManager;

    #endregion

    #region .ctor

    public VSBuildSettingsManager(ISolution solution, IShellLocks locks, PlatformManager platformManager)
    {
      mySolution = solution;
      myLocks = locks;
      myPlatformManager = platformManager;
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Maps a raw OutputType value to ProjectOutputType. It accepts either a prjOutputType number
    /// or one of the strings "Exe", "WinExe" or "Library". Null, undefined numbers and any other
    /// string give OTHER.
    /// </summary>
    protected virtual ProjectOutputType GetOutputType([CanBeNull]object value)
    {
      // A null value returns UNKNOWN before any Enum call, because Enum.IsDefined throws on null.
      if (value == null)
        return ProjectOutputType.UNKNOWN;

      // Enum.IsDefined throws for a value whose type is neither the enum's underlying type nor a
      // string, so other integer types are converted to the enum first. A string is compared
      // against the member names.
      if (value is uint || value is long || value is ulong || value is short || value is ushort || value is byte || value is sbyte)
        value = Enum.ToObject(typeof (VSLangProj.prjOutputType), value);

      // A boxed int or a boxed prjOutputType reaches this check directly. A string is tested
      // against the enum's member names, so "Exe" fails here and goes on to the string switch
      // below.
      if (Enum.IsDefined(typeof (VSLangProj.prjOutputType), value))
      {
        // Enum.ToObject turns the boxed number into the enum type so the switch can compare it
        // with the members.
        switch ((VSLangProj.prjOutputType) Enum.ToObject(typeof (VSLangProj.prjOutputType), value))
        {
          case VSLangProj.prjOutputType.prjOutputTypeExe:
            return ProjectOutputType.CONSOLE_EXE;
          case VSLangProj.prjOutputType.prjOutputTypeWinExe:
            return ProjectOutputType.WIN_EXE;
          case VSLangProj.prjOutputType.prjOutputTypeLibrary:
            return ProjectOutputType.LIBRARY;
          default:
            return ProjectOutputType.UNKNOWN;
        }
      }

      if (value is string stringValue)
      {
        // The match is exact and case-sensitive, so "exe" or "library" fall through to UNKNOWN.
        switch (stringValue)
        {
          case "Exe":
            return ProjectOutputType.CONSOLE_EXE;

          case "WinExe":
            return ProjectOutputType.WIN_EXE;

          case "Library":
            return ProjectOutputType.LIBRARY;
        }

        return ProjectOutputType.UNKNOWN;
      }

      // A number that names no enum member, whether an int or a converted long, ends here with
      // UNKNOWN.
      return ProjectOutputType.UNKNOWN;

    }

    /// <summary>
    /// Adds an mscorlib assembly reference to a valid project when three things hold: its active
    /// configuration is a C# one, it does not set DoesNotReferenceMSCORLIB, and no "mscorlib"
    /// module reference exists. Invalid projects and non-C# configurations are left alone.
    /// </summary>
    public void RefreshMscorlibReference(IProject project)
    {
      // An invalid project returns before any lock is taken.
      if (!project.IsValid()) return;

      // The solution is captured here because the batch-change cookie below needs it.
      ISolution solution = project.GetSolution();

      // The write action is only built inside the read lock and is run after it is released. The
      // write lock and the batch-change cookie are taken only when a reference is really needed.
      Action referenceAction = null;
      // Every inspection of the project model happens inside this read lock. The only result that
      // leaves it is the deferred action.
      myLocks.ExecuteWithReadLock(() =>
                                    {
                                      ICSharpProjectConfiguration activeConfiguration =
                                        project.ActiveConfiguration as ICSharpProjectConfiguration;
                                      if (activeConfiguration != null)
                                      {
                                        // A reference is added only when the configuration does
                                        // not opt out of the standard library, no "mscorlib"
                                        // module reference exists yet, and the platform reports a
                                        // non-empty mscorlib path.
                                        bool needReference = !activeConfiguration.DoesNotReferenceMSCORLIB;
                                        IProjectToModuleReference mscorlibRef =
                                          project.GetModuleReference("mscorlib");
                                        if (needReference && mscorlibRef == null)
                                        {
                                          PlatformInfo platformInfo =
                                            myPlatformManager.GetPlatformInfo(project.PlatformID);
                                          if (platformInfo != null && !platformInfo.MscorlibPath.IsNullOrEmpty())
                                          {
                                            // The lambda captures project and platformInfo, so the
                                            // mscorlib path is the one read while the read lock
                                            // was held.
                                            referenceAction = () =>
                                                              {
                                                                ProjectToAssemblyReference reference =
                                                                  ProjectToAssemblyReference.CreateFromLocation(
                                                                    project, platformInfo.MscorlibPath);
                                                                ((ProjectImpl) project).DoAddReference(reference);
                                                              };
                                          }
                                        }
                                      }
                                    });

      // The cookie is created before the write lock and disposed after it is released, so the
      // single DoAddReference call runs inside one batch change.
      if (referenceAction != null)
        using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
          myLocks.ExecuteWithWriteLock(referenceAction);
    }

    /// <summary>
    /// Returns true when there was nothing to read or every attempted read succeeded. Returns false
    /// when a read on the automation path failed.
    /// </summary>
    private bool RetrievePropertiesFromVS(
      [NotNull] IVsHierarchy hierarchy,
      [NotNull]IProjectProperties projectProperties,
      FileSystemPath projectLocation)
    {
      // Projects without build settings are reported as success with nothing read.
      if (projectProperties.BuildSettings == null)
        return true;

      // Namespaces are refreshed before either property path runs, so they are updated even if
      // both paths later fail.
      SetImportedNamespaces(hierarchy, projectProperties);

      // The browse-object path is tried first and returns early when it succeeds. Only when it
      // returns false are the DTE Properties enumeration and the configuration-manager path run,
      // so both paths are never applied in one call.
      if (ProcessProjectPropertiesDispatch(hierarchy, projectProperties, projectLocation))
        return true;

      bool success = true;
      // The out value is null unless an "OutputFileName" property was seen. In that case
      // ProcessConfigurationsAutomation falls back to the output groups to find the file.
      success &= ProcessProjectPropertiesAutomation(hierarchy, projectProperties, out string outputFileName);
      // The &= operator still evaluates this call when the previous one returned false, so the
      // configuration is read even after a project-level property failed.
      success &= ProcessConfigurationsAutomation(hierarchy, projectProperties, outputFileName, projectLocation);

      return success;
    }

    /// <summary>
    /// Runs at the start of every full property read and shares its work with HandleImportsChanged.
    /// </summary>
    private void SetImportedNamespaces(IVsHierarchy hierarchy, IProjectProperties projectProperties)
    {
      RefreshImportedNamespaces(hierarchy, projectProperties);
    }

    /// <summary>
    /// Re-reads the project imports outside a full property read, so ImportedNamespaces can be
    /// refreshed on its own.
    /// </summary>
    internal void HandleImportsChanged(IVsHierarchy hierarchy, IProjectProperties projectProperties)
    {
      RefreshImportedNamespaces(hierarchy, projectProperties);
    }

    private void RefreshImportedNamespaces(IVsHierarchy hierarchy, IProjectProperties projectProperties)
    {
      // Only managed build settings carry imported namespaces; any other settings object leaves
      // the call without effect.
      if (!(projectProperties.BuildSettings is ManagedProjectBuildSettings buildSettings))
        return;

      VSLangProj.Imports imports = null;
      // A failure while reaching the VSProject is swallowed. The imports then stay null and the
      // existing namespaces are kept unchanged.
      Logger.CatchIgnore(() =>
        {
          EnvDTE.Project project = hierarchy.GetExtProject();
          if (project != null && project.Object is VSLangProj.VSProject vsProject)
            imports = vsProject.Imports;
        });

      if (imports == null)
        return;

      // Cast<string> expects every Imports entry to be a string. An empty Imports list sets an
      // empty array, which replaces the earlier namespaces.
      string[] namespaces = imports.Cast<string>().ToArray();
      buildSettings.ImportedNamespaces = namespaces;
    }

    /// <summary>
    /// Reads settings through the typed browse object and its active configuration. Returns false
    /// to send the caller to the automation path. A false result can come after the configuration
    /// was already stored, and the automation path may then replace it.
    /// </summary>
    private bool ProcessProjectPropertiesDispatch(
      [NotNull] IVsHierarchy hierarchy,
      [NotNull] IProjectProperties projectProperties,
      FileSystemPath projectLocation)
    {
      // Reading the browse object itself sits inside this try, so a COM failure becomes false
      // rather than an exception for the caller.
      try
      {
        // Returns false, not true, when the browse object is not ProjectProperties2, so the caller
        // moves on to the automation fallback.
        if (hierarchy.GetRootItem().GetProperty<object>(VSHPROPID.VSHPROPID_BrowseObject) is not VSLangProj2.ProjectProperties2 projectsProperties)
          return false;

        Logger.LogMessage("Project: {0}", hierarchy.GetRootItem().GetName());

        // Non-managed settings skip the project-level copies, but they still get a configuration
        // below.
        var buildSettings = projectProperties.BuildSettings as ManagedProjectBuildSettings;
        if (buildSettings != null)
        {
          buildSettings.AssemblyShortName = projectsProperties.AssemblyName;
          // OutputType arrives here as a boxed prjOutputType, which GetOutputType handles through
          // its Enum.IsDefined branch.
          buildSettings.OutputType = GetOutputType(projectsProperties.OutputType);
          buildSettings.DefaultNamespace = projectsProperties.DefaultNamespace;
          buildSettings.PreBuildEvent = projectsProperties.PreBuildEvent;
          buildSettings.PostBuildEvent = projectsProperties.PostBuildEvent;
          // RunPostBuildEvent is passed to GetRunPostBuildEventType as a boxed object here, while
          // the automation path passes an int.
          buildSettings.RunPostBuildEventType = GetRunPostBuildEventType(projectsProperties.RunPostBuildEvent);
          buildSettings.StartupObject = projectsProperties.StartupObject;

          // The language hooks run after the common fields are copied, so they can add to those
          // values or override them.
          if (projectProperties.DefaultLanguage == ProjectLanguage.VBASIC)
            ProcessVBProjectPropertiesDispatch(projectsProperties, hierarchy, buildSettings);
          else if (projectProperties.DefaultLanguage == ProjectLanguage.CSHARP)
            ProcessCSharpProjectPropertiesDispatch(projectsProperties, hierarchy, buildSettings);
        }

        // Project-level settings may already have been written before this check. Returning false
        // here means the automation path then overwrites them.
        if (!(projectsProperties.ActiveConfigurationSettings is VSLangProj80.ProjectConfigurationProperties3 propertiesSettings))
          return false;

        // The language picks the builder. GetVBConfigDispatch calls GetDebugType, which throws on
        // a null DebugInfo, and the outer catch then returns false.
        ManagedProjectConfiguration config;
        if (projectProperties.DefaultLanguage == ProjectLanguage.CSHARP)
          config = GetCsConfigDispatch(propertiesSettings);
        else if (projectProperties.DefaultLanguage == ProjectLanguage.VBASIC)
          config = GetVBConfigDispatch(propertiesSettings);
        else
          config = GetOtherConfigDispatch();

        if (config == null)
          return false;

        // ProcessAction captures this flag. It sets the flag to false on a failure and never sets
        // it back to true.
        bool result = true;

        // Wraps each setter so one failing COM property read is logged and marks the result false.
        // The remaining properties are still copied, and the configuration is still stored.
        void ProcessAction(Action action)
        {
          try
          {
            action();
          }
          catch (Exception e)
          {
            Logger.LogExceptionSilently(e);
            result = false;
          }
        }

        ProcessAction(() => config.Name = propertiesSettings.__id);
        ProcessAction(() => config.SetOutputDirectory(propertiesSettings.OutputPath));
        ProcessAction(() => config.EnableUnmanagedCodeDebugging = propertiesSettings.EnableUnmanagedDebugging);
        ProcessAction(() => config.SetRelativeIntermediateDirectory(propertiesSettings.IntermediatePath));
        ProcessAction(() => config.ConditionalCompilationConstants = propertiesSettings.DefineConstants);
        ProcessAction(() => config.Optimize = propertiesSettings.Optimize);
        ProcessAction(() => config.RegisterForCOMInterop = propertiesSettings.RegisterForComInterop);
        ProcessAction(() => config.RemoveIntegerChecks = propertiesSettings.RemoveIntegerChecks);
        ProcessAction(() => config.TreatWarningsAsErrors = propertiesSettings.TreatWarningsAsErrors);
        // WarningLevel is an enum in the automation API and is stored here as its underlying
        // number.
        ProcessAction(() => config.WarningLevel = (int) propertiesSettings.WarningLevel);
        ProcessAction(() => config.XmlDocumentationFile = propertiesSettings.DocumentationFile);
        ProcessAction(() => config.SuppressWarnings = propertiesSettings.NoWarn);
        ProcessAction(() =>
                      config.GenerateSerializationAssemblies = propertiesSettings.GenerateSerializationAssemblies == VSLangProj80.sgenGenerationOption.sgenGenerationOption_On);

        // An empty output directory leaves the assembly path empty rather than combining a bare
        // file name. For example, with OutputPath "bin\Debug\" and OutputFileName "App.exe" the
        // result is the project location plus "bin\Debug\App.exe".
        FileSystemPath outputAssemblyFile = config.GetOutputDirectory(projectLocation) == FileSystemPath.Empty
                                              ? FileSystemPath.Empty
                                              : config.GetOutputDirectory(projectLocation).Combine(projectsProperties.OutputFileName);

        config.OutputAssemblyFilePath = outputAssemblyFile;
                      
        // A missing assembly name falls back to the file name without its extension, e.g.
        // "App.exe" gives "App". An empty path leaves it null.
        if (buildSettings != null && buildSettings.AssemblyShortName == null)
          buildSettings.AssemblyShortName = outputAssemblyFile.IsEmpty ? null : outputAssemblyFile.NameWithoutExtension;

        // The configuration replaces the active one even when result is false.
        projectProperties.ActiveConfiguration = config;
        return result;
      }
      catch (Exception e)
      {
        // Any exception outside ProcessAction lands here, for example from reading the browse
        // object or OutputFileName. Settings already written before it stay written.
        Logger.LogExceptionSilently(e);
        return false;
      }
    }

    /// <summary>
    /// Only the VB-specific fields are set here. The caller copies the common fields through
    /// ProcessAction.
    /// </summary>
    private ManagedProjectConfiguration GetVBConfigDispatch(VSLangProj80.ProjectConfigurationProperties3 settings)
    {
      return new VBProjectConfiguration
             {
               DebugType = GetDebugType(settings.DebugInfo),
               DefineDebug = settings.DefineDebug,
               DefineTrace = settings.DefineTrace,
               Platform = settings.PlatformTarget
             };
    }

    /// <summary>
    /// Projects in other languages get an empty configuration, which the caller then fills with the
    /// common fields.
    /// </summary>
    private ManagedProjectConfiguration GetOtherConfigDispatch()
    {
      return new OtherProjectConfiguration();
    }

    /// <summary>
    /// LanguageVersion starts at Default and changes only when the settings object also implements
    /// CSharpProjectConfigurationProperties3.
    /// </summary>
    private ManagedProjectConfiguration GetCsConfigDispatch(VSLangProj80.ProjectConfigurationProperties3 settings)
    {
      var config = new CSharpProjectConfiguration
                   {
                     IncrementalBuild = settings.IncrementalBuild,
                     AllowUnsafeCode = settings.AllowUnsafeBlocks,
                     BaseAddress = settings.BaseAddress,
                     CheckForOverflowUnderflow = settings.CheckForOverflowUnderflow,
                     DoesNotReferenceMSCORLIB = settings.NoStdLib,
                     FileAlignment = settings.FileAlignment,
                     GenerateDebugInformation = settings.DebugSymbols,
                     LanguageVersion = VSCSharpLanguageVersion.Default
                   };
      if (settings is VSLangProj80.CSharpProjectConfigurationProperties3 cSharpSettings)
      {
        var value = cSharpSettings.LanguageVersion;
        if (!String.IsNullOrEmpty(value))
        {
          // The checks compare case-insensitively and do not depend on culture. A value other than
          // "ISO-1", "ISO-2" or "3" keeps the Default version.
          if (String.Compare(value, "ISO-1", CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0)
          {
            config.LanguageVersion = VSCSharpLanguageVersion.ISO_1;
          }
          if (String.Compare(value, "ISO-2", CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0)
          {
            config.LanguageVersion = VSCSharpLanguageVersion.ISO_2;
          }
          if (String.Compare(value, "3", CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0)
          {
            config.LanguageVersion = VSCSharpLanguageVersion.CSharp3;
          }
        }
      }
      return config;
    }

    /// <summary>
    /// Empty hook: C# projects get nothing beyond the common fields unless a subclass overrides it.
    /// </summary>
    protected virtual void ProcessCSharpProjectPropertiesDispatch(
      object projectProperties2, [NotNull] IVsHierarchy hierarchy, [NotNull] ManagedProjectBuildSettings buildSettings)
    {
    }

    /// <summary>
    /// Copies the VB option settings from VBProjectProperties3, then OptionInfer and MyType.
    /// Nothing changes unless both the properties object and the build settings have the VB types.
    /// </summary>
    protected virtual void ProcessVBProjectPropertiesDispatch(
      object properties, [NotNull] IVsHierarchy hierarchy, [NotNull] ManagedProjectBuildSettings buildSettings)
    {
      if (!(properties is VSLangProj80.VBProjectProperties3 projectProperties))
        return;
      
      if (!(buildSettings is VBBuildSettings vbBuildSettings))
        return;

      // Any value other than Off counts as ON for Option Explicit, and any value other than On
      // counts as OFF for Option Strict. For Option Compare, non-Binary values count as TEXT.
      vbBuildSettings.OptionExplicit = projectProperties.OptionExplicit == VSLangProj.prjOptionExplicit.prjOptionExplicitOff
                                         ? OptionExplicit.OFF
                                         : OptionExplicit.ON;

      vbBuildSettings.OptionStrict = projectProperties.OptionStrict == VSLangProj.prjOptionStrict.prjOptionStrictOn
                                       ? OptionStrict.ON
                                       : OptionStrict.OFF;

      vbBuildSettings.OptionCompare = projectProperties.OptionCompare == VSLangProj.prjCompare.prjCompareBinary
                                        ? OptionCompare.BINARY
                                        : OptionCompare.TEXT;

      // With no DTE project the method returns here, so OptionInfer and ApplicationType are not
      // set on this path.
      EnvDTE.Project project = hierarchy.GetExtProject();
      if (project == null)
        return;

      try
      {
        var projectProps = project.Properties;
        // OptionInfer is not on VBProjectProperties3, so it is read through DTE properties by
        // name. A missing or non-int value leaves the setting unchanged.
        var optionInfer = projectProps.TryGetProperty("OptionInfer");
        // For example, an int 0 gives OFF, and 1 or any other int gives ON.
        if (optionInfer != null && optionInfer.HasValueOfType<int>())
          vbBuildSettings.OptionInfer = optionInfer.GetIntValueSafe() == 0 ? OptionInfer.OFF : OptionInfer.ON;
      }
      catch (Exception e)
      {
        // A failure while reading OptionInfer is dropped, so ApplicationType below is still set.
        Logger.DropException(e);
      }

      buildSettings.ApplicationType = projectProperties.MyType;
    }

    /// <summary>
    /// Enumerates the DTE project properties by name and copies the recognised ones into the build
    /// settings; unknown names are ignored. A missing DTE project or Properties collection counts
    /// as success with nothing copied.
    /// </summary>
    protected virtual bool ProcessProjectPropertiesAutomation(
      [NotNull] IVsHierarchy hierarchy, [NotNull] IProjectProperties projectProperties, out string outputFileName)
    {
      // Assigned first so the out parameter is defined on every return, including the early ones.
      outputFileName = null;
      
      EnvDTE.Project project = hierarchy.GetExtProject();
      if (project == null)
        return true;

      EnvDTE.Properties projectProps = null;
      try
      {
        projectProps = project.Properties;
      }
      catch (Exception e)
      {
        Logger.DropException(e);
      }
      if (projectProps == null)
        return true;

      Logger.LogMessage("Project: {0}", hierarchy.GetRootItem().GetName());

      // A single property that throws aborts the whole loop with false. Properties already copied
      // before it are kept.
      foreach (EnvDTE.Property property in new SafeEnumerable<EnvDTE.Property>(projectProps))
      {
        // The name is read outside the try so the error log below can report which property
        // failed.
        string name = property.Name;

        try
        {
          // The settings are cast again on each iteration. For non-managed settings, every case
          // except OutputFileName does nothing.
          var buildSettings = projectProperties.BuildSettings as ManagedProjectBuildSettings;
          var vbBuildSettings = buildSettings as VBBuildSettings;

          switch (name)
          {
            case "AssemblyName":
              if (buildSettings != null)
                buildSettings.AssemblyShortName = property.GetStringValueSafe();

              break;

            // Both names write OutputType, so whichever one the enumeration yields later wins.
            case "OutputType":
            case "OutputTypeEx":
              if (buildSettings != null)
                buildSettings.OutputType = GetOutputType(property.GetValueSafe<object>());
              break;

            case "RootNamespace":
              if (buildSettings != null)
                buildSettings.DefaultNamespace = property.GetStringValueSafe();
              break;

            case "OptionExplicit":
              // Here the raw int is tested against zero: 0 gives OFF and any other number gives
              // ON. The browse-object path compares against the enum constants instead.
              if (property.HasValueOfType<int>() && vbBuildSettings != null)
                vbBuildSettings.OptionExplicit = property.GetIntValueSafe() == 0
                                                   ? OptionExplicit.OFF
                                                   : OptionExplicit.ON;
              break;

            case "OptionStrict":
              if (property.HasValueOfType<int>() && vbBuildSettings != null)
                vbBuildSettings.OptionStrict = property.GetIntValueSafe() == 0
                                                 ? OptionStrict.OFF
                                                 : OptionStrict.ON;
              break;

            case "OptionInfer":
              if (property.HasValueOfType<int>() && vbBuildSettings != null)
                vbBuildSettings.OptionInfer = property.GetIntValueSafe() == 0
                                                ? OptionInfer.OFF
                                                : OptionInfer.ON;
              break;

            case "OptionCompare":
              if (property.HasValueOfType<int>() && vbBuildSettings != null)
                vbBuildSettings.OptionCompare = (OptionCompare) (byte) property.GetIntValueSafe();
              break;

            case "PreBuildEvent":
              if (buildSettings != null)
                buildSettings.PreBuildEvent = property.GetStringValueSafe();
              break;

            case "PostBuildEvent":
              if (buildSettings != null)
                buildSettings.PostBuildEvent = property.GetStringValueSafe();
              break;

            case "RunPostBuildEvent":
              if (property.HasValueOfType<int>() && buildSettings != null)
                buildSettings.RunPostBuildEventType = GetRunPostBuildEventType(property.GetIntValueSafe());
              break;

            case "MyType":
              if (buildSettings != null)
                buildSettings.ApplicationType = property.GetStringValueSafe();
              break;

            case "StartupObject":
              // A null StartupObject does not clear a previously set value.
              string value = property.GetStringValueSafe();
              if (value != null && buildSettings != null)
                buildSettings.StartupObject = value;
              break;

            case "OutputFileName":
              // The name is only recorded here. The caller passes it to
              // ProcessConfigurationsAutomation, which builds the output path from it.
              outputFileName = property.GetStringValueSafe();
              break;
          }
        }
        catch (Exception e)
        {
          // The out value may already hold OutputFileName when this returns false, and the caller
          // still passes it on.
          Logger.LogMessage(LoggingLevel.NORMAL, "Error fetching property value for {0} of project {1}", name,
                            hierarchy.GetRootItem().GetName());
          Logger.LogExceptionSilently(e);
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Builds the active configuration from the DTE configuration properties and stores it together
    /// with its output path. Returns true when a COM object it needs is missing. Returns false when
    /// PopulateOutputFilePath fails or an exception escapes.
    /// </summary>
    private bool ProcessConfigurationsAutomation(
      [NotNull] IVsHierarchy hierarchy, [NotNull] IProjectProperties projectProperties, string outputFileName,
      FileSystemPath projectLocation)
    {
      bool result = true;

      EnvDTE.Project project = hierarchy.GetExtProject();
      if (project == null)
        return true;

      EnvDTE.ConfigurationManager configManager;
      // A project without a usable configuration manager is treated as success, leaving the active
      // configuration untouched.
      try
      {
        configManager = project.ConfigurationManager;
      }
      catch
      {
        return true;
      }

      if (configManager == null)
        return true;

      EnvDTE.Configuration activeConfiguration = null;
      try
      {
        activeConfiguration = configManager.ActiveConfiguration;
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }

      if (activeConfiguration == null)
        return true;

      try
      {
        EnvDTE.Properties configProperties;
        try
        {
          configProperties = activeConfiguration.Properties;
        }
        catch
        {
          return true;
        }

        ManagedProjectConfiguration config;
        // Each builder takes its Name from the configuration and reads only the property names it
        // recognises.
        if (projectProperties.DefaultLanguage == ProjectLanguage.CSHARP)
          config = GetCsConfig(configProperties, activeConfiguration);
        else if (projectProperties.DefaultLanguage == ProjectLanguage.VBASIC)
          config = GetVBConfig(configProperties, activeConfiguration);
        else
          config = GetOtherConfig(configProperties, activeConfiguration);

        // The configuration's own output directory is passed as a filter, so a file found in the
        // output groups is accepted only when it lies in that directory.
        result &= PopulateOutputFilePath(activeConfiguration, config, outputFileName, config.GetOutputDirectory(projectLocation), projectLocation,
                                         projectProperties.BuildSettings);

        // The configuration is stored even when PopulateOutputFilePath reported a failure; in that
        // case its output path is empty.
        projectProperties.ActiveConfiguration = config;
      }
      catch
      {
        // An exception here, for example from a builder, leaves the previous active configuration
        // in place.
        return false;
      }

      return result;
    }

    /// <summary>
    /// Reads only the settings shared by all managed configurations, without any language-specific
    /// fields.
    /// </summary>
    private OtherProjectConfiguration GetOtherConfig(
      EnvDTE.Properties configProperties, [NotNull] EnvDTE.Configuration configuration)
    {
      var config = new OtherProjectConfiguration {Name = configuration.ConfigurationName};
      if (configProperties == null)
        return config;

      foreach (EnvDTE.Property property in new SafeEnumerable<EnvDTE.Property>(configProperties))
      {
        switch (property.Name)
        {
          case "OutputPath":
            // The HasValue check keeps a valueless OutputPath from reaching SetOutputDirectory.
            if (property.HasValue())
              config.SetOutputDirectory(property.GetStringValueSafe());
            break;
          case "EnableUnmanagedDebugging":
            if (property.HasValue())
              config.EnableUnmanagedCodeDebugging = property.GetBoolValueSafe();
            break;
          // IntermediatePath and IntermediateOutputPath feed the same setter with string.Empty as
          // the fallback, so whichever comes later in the enumeration wins.
          case "IntermediatePath":
            config.SetRelativeIntermediateDirectory(property.GetStringValueSafe(string.Empty));
            break;
          case "IntermediateOutputPath":
            config.SetRelativeIntermediateDirectory(property.GetStringValueSafe(string.Empty));
            break;
          case "Optimize":
            config.Optimize = property.GetBoolValueSafe();
            break;
          case "RegisterForComInterop":
            config.RegisterForCOMInterop = property.GetBoolValueSafe();
            break;
          case "RemoveIntegerChecks":
            config.RemoveIntegerChecks = property.GetBoolValueSafe();
            break;
          case "TreatWarningsAsErrors":
            config.TreatWarningsAsErrors = property.GetBoolValueSafe();
            break;
          case "WarningLevel":
            // WarningLevel is read as an int with 0 as the fallback argument.
            config.WarningLevel = property.GetValueSafe(0);
            break;
          case "DocumentationFile":
            config.XmlDocumentationFile = property.GetStringValueSafe();
            break;
          case "NoWarn":
            config.SuppressWarnings = property.GetStringValueSafe();
            break;
          case "GenerateSerializationAssemblies":
            // Only the value 1 enables serialization assembly generation; 0, other numbers and
            // unreadable values all leave it off.
            config.GenerateSerializationAssemblies = property.GetValueSafe(0) == 1;
            break;
        }
      }
      return config;
    }

    /// <summary>
    /// Adds the C# fields to the common ones. NoStdLib fills DoesNotReferenceMSCORLIB, the flag
    /// that RefreshMscorlibReference checks.
    /// </summary>
    private CSharpProjectConfiguration GetCsConfig(
      EnvDTE.Properties configProperties, [NotNull] EnvDTE.Configuration configuration)
    {
      var config = new CSharpProjectConfiguration {Name = configuration.ConfigurationName};
      if (configProperties == null)
        return config;

      foreach (EnvDTE.Property property in new SafeEnumerable<EnvDTE.Property>(configProperties))
      {
        switch (property.Name)
        {
          case "OutputPath":
            if (property.HasValue())
              config.SetOutputDirectory(property.GetStringValueSafe());
            break;
          case "EnableUnmanagedDebugging":
            if (property.HasValue())
              config.EnableUnmanagedCodeDebugging = property.GetBoolValueSafe();
            break;
          case "IntermediatePath":
            config.SetRelativeIntermediateDirectory(property.GetStringValueSafe(string.Empty));
            break;
          case "IntermediateOutputPath":
            config.SetRelativeIntermediateDirectory(property.GetStringValueSafe(string.Empty));
            break;
          case "IncrementalBuild":
            config.IncrementalBuild = property.GetBoolValueSafe();
            break;
          case "AllowUnsafeBlocks":
            config.AllowUnsafeCode = property.GetBoolValueSafe();
            break;
          case "BaseAddress":
            // The 0U argument makes BaseAddress, like FileAlignment below, read as a uint.
            config.BaseAddress = property.GetValueSafe(0U);
            break;
          case "CheckForOverflowUnderflow":
            config.CheckForOverflowUnderflow = property.GetBoolValueSafe();
            break;
          case "DefineConstants":
            config.ConditionalCompilationConstants = property.GetStringValueSafe();
            break;
          case "NoStdLib":
            config.DoesNotReferenceMSCORLIB = property.GetBoolValueSafe();
            break;
          case "FileAlignment":
            config.FileAlignment = property.GetValueSafe(0U);
            break;
          case "DebugSymbols":
            config.GenerateDebugInformation = property.GetBoolValueSafe();
            break;
          case "Optimize":
            config.Optimize = property.GetBoolValueSafe();
            break;
          case "RegisterForComInterop":
            config.RegisterForCOMInterop = property.GetBoolValueSafe();
            break;
          case "RemoveIntegerChecks":
            config.RemoveIntegerChecks = property.GetBoolValueSafe();
            break;
          case "TreatWarningsAsErrors":
            config.TreatWarningsAsErrors = property.GetBoolValueSafe();
            break;
          case "WarningLevel":
            config.WarningLevel = property.GetValueSafe(0);
            break;
          case "DocumentationFile":
            config.XmlDocumentationFile = property.GetStringValueSafe();
            break;
          case "NoWarn":
            config.SuppressWarnings = property.GetStringValueSafe();
            break;
          case "GenerateSerializationAssemblies":
            config.GenerateSerializationAssemblies = property.GetValueSafe(0) == 1;
            break;
        }
      }
      return config;
    }

    [NotNull]
    public static DebugType GetDebugType(string type)
    {
      // Throws on a null type. Only "pdbonly" and "full" are recognised, case-insensitively;
      // anything else maps to NONE.
      type = type.ToLowerInvariant();

      // For example, "PdbOnly" is lowered to "pdbonly" and gives PDB_ONLY, while "none" or an
      // empty string gives NONE.
      return type == "pdbonly" ? DebugType.PDB_ONLY :
             type == "full" ? DebugType.FULL : DebugType.NONE;
    }

    /// <summary>
    /// Adds the VB fields to the common ones. A DebugInfo that reads as null makes GetDebugType
    /// throw, and ProcessConfigurationsAutomation then returns false.
    /// </summary>
    private VBProjectConfiguration GetVBConfig(
      EnvDTE.Properties configProperties, [NotNull] EnvDTE.Configuration configuration)
    {
      var config = new VBProjectConfiguration {Name = configuration.ConfigurationName};
      if (configProperties == null)
        return config;

      foreach (EnvDTE.Property property in new SafeEnumerable<EnvDTE.Property>(configProperties))
      {
        switch (property.Name)
        {
          // Unlike the C# and other variants, this reads OutputPath without a HasValue check, and
          // it ignores IntermediateOutputPath.
          case "OutputPath":
            config.SetOutputDirectory(property.GetStringValueSafe());
            break;
          case "IntermediatePath":
            config.SetRelativeIntermediateDirectory(property.GetStringValueSafe(string.Empty));
            break;
          case "DefineConstants":
            config.ConditionalCompilationConstants = property.GetStringValueSafe();
            break;
          case "Optimize":
            config.Optimize = property.GetBoolValueSafe();
            break;
          case "RegisterForComInterop":
            config.RegisterForCOMInterop = property.GetBoolValueSafe();
            break;
          case "RemoveIntegerChecks":
            config.RemoveIntegerChecks = property.GetBoolValueSafe();
            break;
          case "TreatWarningsAsErrors":
            config.TreatWarningsAsErrors = property.GetBoolValueSafe();
            break;
          case "WarningLevel":
            config.WarningLevel = property.GetValueSafe(0);
            break;
          case "DocumentationFile":
            config.XmlDocumentationFile = property.GetStringValueSafe();
            break;
          case "NoWarn":
            config.SuppressWarnings = property.GetStringValueSafe();
            break;
          case "DebugInfo":
            config.DebugType = GetDebugType(property.GetStringValueSafe());
            break;
          case "DefineDebug":
            config.DefineDebug = property.GetBoolValueSafe();
            break;
          case "DefineTrace":
            config.DefineTrace = property.GetBoolValueSafe();
            break;
          case "PlatformTarget":
            config.Platform = property.GetStringValueSafe();
            break;
          case "GenerateSerializationAssemblies":
            config.GenerateSerializationAssemblies = property.GetValueSafe(0) == 1;
            break;
        }
      }

      return config;
    }

    /// <param name="outputDirectory">If specified, used as a check that the output file should end up in given directory</param>
    private bool PopulateOutputFilePath(
      [NotNull] EnvDTE.Configuration configuration, ManagedProjectConfiguration config, [CanBeNull] string outputFileName, FileSystemPath outputDirectory, 
      FileSystemPath projectLocation, IBuildSettings buildSettings)
    {
      FileSystemPath outputPath;
      if (outputFileName != null)
      {
        // A known output file name is joined to the configuration's output directory. Only when no
        // name is known are the output groups queried, and a COMException there clears the path
        // and reports failure.
        outputPath = config.GetOutputDirectory(projectLocation) == FileSystemPath.Empty
                       ? FileSystemPath.Empty
                       : config.GetOutputDirectory(projectLocation).Combine(outputFileName);
      }
      else
      {
        try
        {
          // A null from GetOutputFilePath becomes Empty. That skips the WinMD step and leaves the
          // short name null.
          outputPath = GetOutputFilePath(configuration, outputDirectory) ?? FileSystemPath.Empty;
        }
        catch (COMException e)
        {
          config.OutputAssemblyFilePath = FileSystemPath.Empty;
          Logger.DropException(e);
          return false;
        }
      }

      // An empty path is stored as it is, without the WinMD adjustment.
      if (!outputPath.IsNullOrEmpty())
      {
        // WinMD projects keep the same directory. Their path takes the explicit
        // OutputAssemblyFileName if one is set, otherwise the ".winmd" extension, e.g.
        // "bin\Lib.dll" becomes "bin\Lib.winmd".
        if ((buildSettings is IManagedProjectBuildSettings projectBuildSettings) &&
            projectBuildSettings.OutputType == ProjectOutputType.WINMDOBJ)
        {
          string outputAssemblyFileName = projectBuildSettings.OutputAssemblyFileName;
          if (string.IsNullOrEmpty(outputAssemblyFileName))
            outputPath = outputPath.ChangeExtension(".winmd");
          else
            outputPath = outputPath.Directory.Combine(outputAssemblyFileName);
        }
      }

      config.OutputAssemblyFilePath = outputPath;
      if (buildSettings is ManagedProjectBuildSettings mpbs && mpbs.AssemblyShortName == null)
      {
        // If short name of output assemlbly was not specified use its longname.
        mpbs.AssemblyShortName = outputPath.IsEmpty ? null : outputPath.NameWithoutExtension;
      }

      return true;
    }

    /// <summary>
    /// Searches the "Built" output groups for the primary .dll or .exe, restricted to
    /// outputDirectory when one is given. Returns null when nothing fits.
    /// </summary>
    [CanBeNull]
    private static FileSystemPath GetOutputFilePath(
      [NotNull] EnvDTE.Configuration configuration, FileSystemPath outputDirectory)
    {
      // The groups are collected first so that both search passes below reuse the same list.
      var groups = new List<EnvDTE.OutputGroup>();
      foreach (EnvDTE.OutputGroup group in new SafeEnumerable<EnvDTE.OutputGroup>(configuration.OutputGroups))
      {
        // from VS doc - "Information about the primary project output group (the DLL or EXE)"
        if (group.CanonicalName == "Built")
          groups.Add(group);
      }

      foreach (var group in groups)
      {
        var fileNames = (object[])group.FileURLs;
        // Files are scanned from last to first, so the last qualifying URL in a group is the one
        // returned.
        for (int i = fileNames.Length - 1; i >= 0; i--)
        {
          // Non-string entries in FileURLs are ignored.
          if (!(fileNames[i] is string fileName))
            continue;

          FileSystemPath filePath = FileSystemPath.Empty;
          try
          {
            var uri = new Uri(fileName);
            filePath = FileSystemPath.TryParse(uri.LocalPath);
          }
          catch
          {
          }

          if (filePath.IsEmpty)
            continue;

          string extension = filePath.ExtensionWithDot;
          // The extension test ignores case, so "App.EXE" counts.
          if (!extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) &&
              !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            continue;

          // When outputDirectory is given, the directory must equal it exactly. For example,
          // bin\Debug\App.dll is rejected if outputDirectory is bin\Release.
          if (!outputDirectory.IsNullOrEmpty() && filePath.Directory != outputDirectory)
            continue;

          return filePath;
        }
      }

      // If output file name was not detected we have some problem - last try
      if (!outputDirectory.IsNullOrEmpty())
      {
        // This pass combines outputDirectory with the first non-empty FileNames entry of any
        // group, without the extension or directory checks.
        foreach (var group in groups)
          foreach (object fileNameObj in (object[])group.FileNames)
            if (fileNameObj is string fileName && !string.IsNullOrEmpty(fileName))
              try
              {
                return outputDirectory.Combine(fileName);
              }
              catch
              {
              }
      }

      return null;
    }

    [NotNull]
    private static RunPostBuildEventType GetRunPostBuildEventType(object o)
    {
      // Non-int or null input and any number outside 0 to 2 map to ALWAYS, the same as 0.
      if (o == null || !(o is int i))
        return RunPostBuildEventType.ALWAYS;
      // For example, 1 gives ON_SUCCESSFUL_BUILD and 7 gives ALWAYS.
      switch (i)
      {
        case 0:
          return RunPostBuildEventType.ALWAYS;
        case 1:
          return RunPostBuildEventType.ON_SUCCESSFUL_BUILD;
        case 2:
          return RunPostBuildEventType.ON_OUTPUT_UPDATE;
        default:
          return RunPostBuildEventType.ALWAYS;
      }
    }

    #endregion

    #region IVSBuildSettingsManager Members

    /// <summary>
    /// Public entry point: fills projectProperties for one project hierarchy and returns the
    /// success flag from RetrievePropertiesFromVS.
    /// </summary>
    public bool FillProjectProperties(
      IVsHierarchy hierarchy, 
      IProjectProperties projectProperties,
      FileSystemPath projectFilePath, 
      FileSystemPath projectLocation)
    {
      bool result = RetrievePropertiesFromVS(hierarchy, projectProperties, projectLocation);

      return result;
    }

    #endregion
  }
}
