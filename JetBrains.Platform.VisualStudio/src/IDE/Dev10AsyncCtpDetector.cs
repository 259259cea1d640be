/*
 * Decides, for Visual Studio 2010 only, whether a project uses the Async CTP. A project qualifies
 * when it targets framework major version 4 and references one of three AsyncCtpLibrary
 * assemblies. Answers are cached per project under a lock. The whole cache is dropped whenever a
 * change notification touches the solution, so the next query rebuilds it.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.Properties.Managed;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.IDE
{
  [SolutionComponent]
  public class Dev10AsyncCtpDetector { // ReSharper disable LocalizableElement
    private IDictionary<IProject, bool> myIsAsyncCtpEnabled;    
    private readonly bool myIsDevTen;

    public Dev10AsyncCtpDetector(Lifetime lifetime, ViewableProjectsCollection projects, ISolution solution, ChangeManager changeManager,
      IVsEnvironmentInformation vsEnvironmentInformation) {
      // Only major version 10 enables the detector; otherwise no subscriptions are made and every
      // query returns false.
      myIsDevTen = vsEnvironmentInformation.VsVersion2.Major == 10;
      if (!myIsDevTen)
        return;
      projects.Projects.View(lifetime, (lt, p) => { });
      changeManager.Changed2.Advise(lifetime, args => {
        // Setting the cache to null, rather than clearing it, lets IsAsyncCtpEnabled create a
        // fresh one lazily.
        if (args.ChangeMap.GetChange(solution) != null)
          myIsAsyncCtpEnabled = null;
      });
    }

    public bool IsAsyncCtpEnabled(IProject project) {
      if (!myIsDevTen)
        return false;
      lock (this) {
        if (myIsAsyncCtpEnabled == null)
          myIsAsyncCtpEnabled = new Dictionary<IProject, bool>();
        bool ret;
        if (!myIsAsyncCtpEnabled.TryGetValue(project, out ret)) {
          // Computed once per project and stored, false results included.
          ret = IsNET4(project) && HasCtpReference(project);
          myIsAsyncCtpEnabled[project] = ret;
        }
        return ret;
      }
    }

    private bool HasCtpReference(IProject project) {
      foreach (var r in project.GetAssemblyReferences()) {
        var refName = r.Name;
        // Names match case-insensitively, so a reference named asyncctplibrary also counts.
        if (string.Equals(refName, "AsyncCtpLibrary", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(refName, "AsyncCtpLibrary_Phone", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(refName, "AsyncCtpLibrary_Silverlight", StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }

    private bool IsNET4(IProject project) {
      var frameworkId = project.PlatformID;
      // A project without a platform id is treated as not targeting .NET 4.
      if (frameworkId == null)
        return false;
      return frameworkId.Version.Major == 4;
    } // ReSharper restore LocalizableElement
  }
}
