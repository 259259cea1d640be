/*
 * COM-visible base for the objects Visual Studio shows as project property extenders; it keeps
 * only a weak reference to the project, so an extender held by the shell does not keep the project
 * alive.
 */
using System.Runtime.InteropServices;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop;

namespace JetBrains.VsIntegration.ProjectModel.PropertiesExtender
{
  /// <summary>
  /// This class is instantiated while extending service units (e.g. by <see cref="ProjectPropertiesExtenderProviderBase.GetExtender(string,string,object,EnvDTE.IExtenderSite,int)"/>)  
  /// </summary>
  [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
  public class ProjectPropertiesExtenderBase
  {
    /// <summary>
    /// Null once the project has been collected.
    /// </summary>
    [CanBeNull]
    public IProject Project { get { return myProject.Target; } }

    private readonly JetBrains.Util.WeakReference<IProject> myProject;

    public ProjectPropertiesExtenderBase([NotNull]IProject project, [NotNull]IExtenderSite site, int cookie)
    {
      myProject = new JetBrains.Util.WeakReference<IProject>(project);
    }    
  }
}
