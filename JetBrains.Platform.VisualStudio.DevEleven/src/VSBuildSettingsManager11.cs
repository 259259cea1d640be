/*
 * Works out the output type of managed and C++ projects from the extended output type values
 * exposed by later Visual Studio project automation. GetOutputType maps an extended value to
 * ProjectOutputType and leaves anything else to the base. The C# and VB hooks read OutputTypeEx
 * when the properties object supports it, before the base processing runs. After the base
 * automation pass, projects whose C++ compiler defines _WINRT_DLL have their managed build
 * settings marked as an app container executable.
 */
using System;
using System.Linq;
using EnvDTE;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.Util;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Shell.Interop;
using VSLangProj110;
using Project = EnvDTE.Project;

namespace JetBrains.VsIntegration.DevEleven
{
  [SolutionInstanceComponent]
  public class VSBuildSettingsManager11 : VSBuildSettingsManager
  {
    public VSBuildSettingsManager11(ISolution solution, IShellLocks locks, PlatformManager platformManager)
      : base(solution, locks, platformManager)
    {
    }

    protected override ProjectOutputType GetOutputType(object value)
    {
      // Null has no output type, so it short-circuits to UNKNOWN without consulting the base.
      if (value == null)
        return ProjectOutputType.UNKNOWN;

      try
      {
        // A boxed numeric value is converted to int. A value that cannot be converted throws and
        // is handled by the catch below.
        var outputType = Convert.ToInt32(value);
        // Only defined prjOutputTypeEx values reach the switch. An undefined value skips it and
        // goes to the base mapping.
        if (Enum.IsDefined(typeof (prjOutputTypeEx), outputType))
        {
          switch((prjOutputTypeEx)Enum.ToObject(typeof(prjOutputTypeEx), outputType))
          {
            case prjOutputTypeEx.prjOutputTypeEx_AppContainerExe:
              return ProjectOutputType.APPCONTAINER_EXE;
            case prjOutputTypeEx.prjOutputTypeEx_WinMDObj:
              return ProjectOutputType.WINMDOBJ;
            case prjOutputTypeEx.prjOutputTypeEx_Library:
              return ProjectOutputType.LIBRARY;
            case prjOutputTypeEx.prjOutputTypeEx_Exe:
              return ProjectOutputType.CONSOLE_EXE;
            case prjOutputTypeEx.prjOutputTypeEx_WinExe:
              return ProjectOutputType.WIN_EXE;
          }
        }
      } catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        string valueText = null;
        // ToString is guarded as well, so logging the value cannot throw out of this method; the
        // text is logged only if it was read.
        Logger.CatchIgnore(() => valueText = value.ToString());
        if (valueText != null)
          Logger.LogMessage(LoggingLevel.NORMAL, "Value text: {0}", valueText);
      }

      // Reached for undefined values, for defined values the switch does not list, and after an
      // exception.
      return base.GetOutputType(value);
    }

    protected override void ProcessCSharpProjectPropertiesDispatch(object properties, IVsHierarchy hierarchy, ManagedProjectBuildSettings buildSettings)
    {
      var csProperties7 = properties as CSharpProjectProperties7;
      // Only properties objects implementing CSharpProjectProperties7 carry OutputTypeEx. Other
      // objects leave the output type to the base processing that follows.
      if (csProperties7 != null)
      {
        var outputType = csProperties7.OutputTypeEx;
        buildSettings.OutputType = GetOutputType(outputType);
      }

      base.ProcessCSharpProjectPropertiesDispatch(properties, hierarchy, buildSettings);
    }

    protected override void ProcessVBProjectPropertiesDispatch(object properties, IVsHierarchy hierarchy, ManagedProjectBuildSettings buildSettings)
    {
      var vbProperties7 = properties as VBProjectProperties7;
      // Mirrors the C# hook for VB: VBProjectProperties7 supplies OutputTypeEx, and the base
      // processing runs either way.
      if (vbProperties7 != null)
      {
        var outputType = vbProperties7.OutputTypeEx;
        buildSettings.OutputType = GetOutputType(outputType);
      }

      base.ProcessVBProjectPropertiesDispatch(properties, hierarchy, buildSettings);
    }

    protected override bool ProcessProjectPropertiesAutomation(IVsHierarchy hierarchy, IProjectProperties projectProperties, out string outputFileName)
    {
      var result =  base.ProcessProjectPropertiesAutomation(hierarchy, projectProperties, out outputFileName); 
      // This check runs after the base pass, so it replaces whatever output type the base set, and
      // only for managed build settings.
      var managedProjectBuildSettings = projectProperties.BuildSettings as ManagedProjectBuildSettings;
      if (managedProjectBuildSettings != null && IsWinRTCppProject(hierarchy))
        managedProjectBuildSettings.OutputType = ProjectOutputType.APPCONTAINER_EXE;

      return result;
    }

    private static bool IsWinRTCppProject(IVsHierarchy hierarchy)
    {
      Project prj = hierarchy.GetExtProject();
      if (prj == null)
        return false;

      var vcProj = prj.Object as Microsoft.VisualStudio.VCProjectEngine.VCProject;
      if (vcProj == null)
        return false;

      // Configurations are walked through SafeEnumerable, and the first configuration whose
      // compiler tool defines _WINRT_DLL makes the result true.
      foreach (var config in new SafeEnumerable<Microsoft.VisualStudio.VCProjectEngine.VCConfiguration>(vcProj.Configurations as System.Collections.IEnumerable))
      {
        var tools = config.Tools as Microsoft.VisualStudio.VCProjectEngine.IVCCollection;
        if (tools != null)
        {
          var compilerTool = tools.Item("VCCLCompilerTool") as Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool;
          if (compilerTool != null)
          {
            var definesText = compilerTool.PreprocessorDefinitions;
            // Definitions are split on semicolons and each part is trimmed. For example, "WIN32;
            // _WINRT_DLL;NDEBUG" yields " _WINRT_DLL", which matches after Trim.
            var defines = definesText.Split(';');
            if (defines.Any(s => s.Trim() == "_WINRT_DLL"))
              return true;
          }
        }
      }
      return false;
    }
  }
}
