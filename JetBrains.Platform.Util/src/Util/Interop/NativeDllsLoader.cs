/*
 * Loads native DLLs into the process. It looks first in an architecture subfolder next to the
 * executing assembly and otherwise leaves the search to Windows. The static constructor reads the
 * machine's processor architecture, maps it to a subfolder name and fixes the lookup directory.
 * LoadDll ties each load to a Lifetime: loading happens in the bracket's opening action and
 * FreeLibrary in its closing one. A shared dictionary keyed by file name records the loaded
 * modules, so repeated loads can be checked against the first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Special;
using ProcessorArchitecture = JetBrains.Interop.WinApi.ProcessorArchitecture;

// We don't use pdb anyway, go away. 
[assembly: SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework",
  MessageId = "System.Diagnostics.DebuggerStepThroughAttribute.#ctor()",
  Scope = "member", Target = "JetBrains.Util.Interop.NativeDllsLoader.#LoadDll(JetBrains.DataFlow.Lifetime,System.String)")]

// The caller is assumed to know what he's doing.
[assembly: SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0", 
  Scope = "member", Target = "JetBrains.Util.Interop.NativeDllsLoader.#LoadDll(JetBrains.DataFlow.Lifetime,System.String)", 
  Justification = "No")]

namespace JetBrains.Util.Interop
{
  /// <summary>Allows injecting native dlls into a .NET process.</summary>
  public static class NativeDllsLoader
  {
    /// <summary>
    /// Maps each architecture to a subfolder name such as x64. It is used both for the process-wide
    /// directory and by GetDllDirectory.
    /// </summary>
    private static readonly Dictionary<ProcessorArchitecture, string> ourArchitectureSubdirs;

    static unsafe NativeDllsLoader()
    {
      ourLoadedDlls = new Dictionary<string, NativeDll>();
      ourArchitectureSubdirs = new Dictionary<ProcessorArchitecture, string>();

      var systemInfo = default(SYSTEM_INFO);
      // GetSystemInfo fills the struct through a pointer to this stack local.
      Kernel32Dll.GetSystemInfo(&systemInfo);
      ProcessorArchitecture currentArchitecture = systemInfo.wProcessorArchitecture;

      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL] = "x86";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64] = "x64";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_MIPS] = "mips";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ALPHA] = "alpha";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_PPC] = "ppc";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_SHX] = "shx";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ARM] = "arm";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_IA64] = "ia64";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_IA32_ON_WIN64] = "ia32";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_ALPHA64] = "alpha64";
      ourArchitectureSubdirs[ProcessorArchitecture.PROCESSOR_ARCHITECTURE_MSIL] = "msil";

      ourDllDirectory = FileSystemPathEx.GetPath(Assembly.GetExecutingAssembly()).Directory;
      string currentSubdir;
      // An architecture missing from the map leaves the directory at the assembly's own folder.
      if (ourArchitectureSubdirs.TryGetValue(currentArchitecture, out currentSubdir))
        ourDllDirectory = ourDllDirectory.Combine(currentSubdir);
    }

    /// <summary>
    /// Unlike the cached directory, this works for any architecture, not just the current one, and
    /// it throws for an unmapped one.
    /// </summary>
    public static FileSystemPath GetDllDirectory(ProcessorArchitecture architecture )
    {
      string subdir;
      if (!ourArchitectureSubdirs.TryGetValue(architecture, out subdir))
        throw new InvalidOperationException(string.Format(
          "Could not find the DLL subdirectory for {0}.",
          architecture));

      var parentDirectory = FileSystemPathEx.GetPath(Assembly.GetExecutingAssembly()).Directory;
      return parentDirectory.Combine(subdir);
    }

    #region Loading from disk

    /// <summary>
    /// The assembly folder plus the current architecture's subfolder, used to resolve bare DLL
    /// names.
    /// </summary>
    private static readonly FileSystemPath ourDllDirectory;
    /// <summary>
    /// Keyed by the file name passed to LoadDll and shared by all lifetimes.
    /// </summary>
    private static readonly Dictionary<string, NativeDll> ourLoadedDlls;

    /// <summary>Loads a dll to the current process memory based on the process architecture.</summary>
    /// <param name="lifetime">Lifetime, when the dll must be unloaded if used.</param>
    /// <param name="filename">The filename of the dll.</param>
    /// <returns>The loaded dll.</returns>
    [NotNull]
    public static unsafe NativeDll LoadDll([NotNull] Lifetime lifetime, [NotNull] string filename, bool setSearchPath = false)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (filename == null)
        throw new ArgumentNullException("filename");

      NativeDll result = null;
      // The first action performs the load and fills result, which is returned after AddBracket;
      // the second undoes it when the lifetime ends.
      lifetime.AddBracket(() =>
        {
          if (ourLoadedDlls.TryGetValue(filename, out result))
          {
            // LoadLibraryW on an already loaded module returns the same handle and raises its
            // reference count, so each LoadDll call is matched by one FreeLibrary in its own
            // closing action. A different handle or path is reported as an error.
            void* module = Kernel32Dll.LoadLibraryW(filename);
            if (module != result.ModuleHandle)
              throw new InvalidOperationException(string.Format(
                "The DLL {0} is already in the dictionary, but the handles differ ({1} != {2}).",
                StringUtil.QuoteIfNeeded(filename), (IntPtr)module, (IntPtr)result.ModuleHandle));

            string modulePath = Kernel32Dll.Helpers.GetModulePath(module);
            if (modulePath != result.ModulePath)
              throw new InvalidOperationException(string.Format(
                "The DLL {0} is already in the dictionary, but the paths differ ({1} != {2}).",
                StringUtil.QuoteIfNeeded(filename), StringUtil.QuoteIfNeeded(modulePath),
                StringUtil.QuoteIfNeeded(result.ModulePath)));
            return;
          }

          // A bare name like foo.dll becomes the architecture folder plus foo.dll; a name with a
          // directory part is used as is.
          FileSystemPath dllSystemPath = GetDllSystemPath(filename);
          string systemPath = dllSystemPath.FullPath;

          Win32Exception exception;
          void* moduleHandle;
          if (dllSystemPath.ExistsFile)
          {
            // With setSearchPath, the DLL's own folder is added to the DLL search path during the
            // load so dependencies beside it can be found; passing null afterwards resets it.
            if (setSearchPath)
              Kernel32Dll.SetDllDirectory(dllSystemPath.Directory.ToString());
            moduleHandle = Kernel32Dll.LoadLibraryW(systemPath);
            // Win32Exception() captures the last Win32 error, so it is built right after
            // LoadLibraryW and before SetDllDirectory can overwrite that error.
            exception = moduleHandle == null ? new Win32Exception() : null;
            if (setSearchPath)
              Kernel32Dll.SetDllDirectory(null);
          }
          else
          {
            // When no file exists at the computed path, the plain file name goes to LoadLibraryW
            // and the Windows search order decides.
            systemPath = filename;
            moduleHandle = Kernel32Dll.LoadLibraryW(systemPath);
            exception = moduleHandle == null ? new Win32Exception() : null;
          }
          if (exception != null)
            throw new InvalidOperationException(string.Format(
              "Could not load {0}. {1}",
              StringUtil.QuoteIfNeeded(systemPath), exception.Message), exception);

          result = new NativeDll(moduleHandle, filename, systemPath);
          // Only a successful load reaches this point, because a failure throws before an entry is
          // added.
          ourLoadedDlls[filename] = result;
        }, () =>
          {
            // Drops one reference. The entry is removed only when the module is no longer loaded
            // at all, so other lifetimes still holding it keep their entry.
            Kernel32Dll.FreeLibrary(result.ModuleHandle);
            if (Kernel32Dll.GetModuleHandleW(result.ModuleName) == null)
              ourLoadedDlls.Remove(result.ModuleName);
          });
      return result;
    }

    private static FileSystemPath GetDllSystemPath([NotNull] string filename)
    {
      FileSystemPath result = new FileSystemPath(filename);
      if (result.Name == filename) // Simple dll name without path
        result = ourDllDirectory.Combine(filename);
      return result;
    }

    #endregion
  }
}
