/*
 * Registers a solution component that plugs the shared project output file manager into Visual
 * Studio, forwarding its dependencies to the base class.
 */
using EnvDTE;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Build;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.Util;
using JetBrains.Util.Extension;
using Microsoft.Build.Framework;

namespace JetBrains.VsIntegration.ProjectModel
{
    [SolutionComponent]
    public class ProjectOutputFileManagerVs : ProjectOutputFileManager
    {
        /// <summary>
        /// Lifetime is the third parameter here but is passed first to the base constructor.
        /// </summary>
        public ProjectOutputFileManagerVs(IAssemblyFactory assemblyFactory, IShellLocks locks, Lifetime lifetime,
                                          ViewableProjectsCollection projects, ChangeManager changeManager, ISolution solution)
            : base(lifetime, assemblyFactory, locks, projects, changeManager, solution) { }

        /// <summary>
        /// Left empty, so this class does no extra work of its own when a project opens.
        /// </summary>
        protected override void AfterProjectOpenedInternal(IProject project)
        {
        }
    }
}
