/*
 * Reads and edits the references of a Visual Studio language project through the VSLangProj
 * automation model. The constructor subscribes to the project's reference added, changed and
 * removed events for the given lifetime, and each event fires ReferencesChanged through the base
 * class. GetProjectReferences turns each automation reference into a descriptor
 * (CreateReferenceDescriptor) and a properties object (CreateReferenceProperties). It skips
 * project references marked as ignored in the cached project file data and passes references with
 * no descriptor to an overridable hook. AddAssemblyReference, AddProjectReference and
 * RemoveReference make their edits through CallExpectingChange, and RemoveReference finds its
 * target by comparing reference tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using VSLangProj;
using VSLangProj80;

namespace JetBrains.VsIntegration.ProjectModel
{
    public class ProjectReferenceManager : VsProjectReferenceManagerBase
    {
        /// <summary>
        /// Automation wrapper whose References collection is both enumerated and changed.
        /// </summary>
        [NotNull] private readonly VSProject myVsProject;
        /// <summary>
        /// Kept in a field so the lifetime's closing actions detach from the same event source; the
        /// field is reset to null when the lifetime ends.
        /// </summary>
        private VSProjectEvents myProjectEvents;
        private ReferencesEvents myReferencesEvents;
        protected readonly ProjectModelSynchronizer myProjectModelSynchronizer;
        private readonly ProjectReferenceFactory myProjectReferenceFactory;
        protected readonly ProjectFileDataCache myProjectFileDataCache;
        protected readonly ProjectReferencesProvider myReferencesProvider;

        public ProjectReferenceManager(Lifetime lifetime, [NotNull] VSProjectInfo vsProjectInfo, [NotNull] VSProject vsProject,
            [NotNull] ProjectModelSynchronizer projectModelSynchronizer, ProjectReferenceFactory projectReferenceFactory,
            IShellLocks locks, UnloadedProjectSupportManager unloadedProjectSupportManager,
            ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
            : base(lifetime, vsProjectInfo, locks, unloadedProjectSupportManager)
        {
            if (vsProjectInfo == null)
                throw new ArgumentNullException("vsProjectInfo");
            if (vsProject == null)
                throw new ArgumentNullException("vsProject");
            if (projectModelSynchronizer == null)
                throw new ArgumentNullException("projectModelSynchronizer");

            myVsProject = vsProject;
            myProjectModelSynchronizer = projectModelSynchronizer;
            myProjectReferenceFactory = projectReferenceFactory;
            myProjectFileDataCache = projectFileDataCache;
            myReferencesProvider = referencesProvider;
            // The check below depends on this opening action having already run. If reading Events
            // throws, CatchSilent swallows the error, the field stays null and reference events
            // are not tracked.
            lifetime.AddBracket(() => Logger.CatchSilent(() => myProjectEvents = vsProject.Events), () => myProjectEvents = null);
            if (myProjectEvents != null)
            {
                lifetime.AddBracket(() => Logger.CatchSilent(() => myReferencesEvents = myProjectEvents.ReferencesEvents), () => myReferencesEvents = null);
                if (myReferencesEvents != null)
                {
                    // All three events share one handler, and each subscription is bracketed so it
                    // is removed when the lifetime terminates.
                    lifetime.AddBracket(
                        () => Logger.CatchSilent(() => myReferencesEvents.ReferenceAdded += OnReferenceEvent),
                        () => Logger.CatchSilent(() => myReferencesEvents.ReferenceAdded -= OnReferenceEvent));
                    lifetime.AddBracket(
                        () => Logger.CatchSilent(() => myReferencesEvents.ReferenceChanged += OnReferenceEvent),
                        () => Logger.CatchSilent(() => myReferencesEvents.ReferenceChanged -= OnReferenceEvent));
                    lifetime.AddBracket(
                        () => Logger.CatchSilent(() => myReferencesEvents.ReferenceRemoved += OnReferenceEvent),
                        () => Logger.CatchSilent(() => myReferencesEvents.ReferenceRemoved -= OnReferenceEvent));
                }
            }
        }

        protected void OnReferenceEvent(Reference reference)
        {
            // Null references are ignored and raise no change notification.
            if (reference == null) return;
            // The string labels the action passed to the base class helper, which either runs the
            // notification or queues it.
            ExecuteIfExpectingChangeOrQueue("ProjectReferenceManager.OnReferenceEvent", () => ReferencesChanged.Fire());
        }

        public override IList<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> GetProjectReferences(
            [CanBeNull] List<string> resolvedReferences)
        {
            // References from the base class come first, and automation references are appended
            // after them.
            var result = new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>(base.GetProjectReferences(resolvedReferences));
            var referencesWithoutDescriptor = new List<Reference>();
            foreach (var reference in EnumReferencesSafe(myVsProject))
            {
                IProjectReferenceDescriptor projectReferenceDescriptor = CreateReferenceDescriptor(reference, myProjectModelSynchronizer, resolvedReferences);
                if (projectReferenceDescriptor != null)
                {
                    var projectToProjectReferenceByGuidDescriptor = projectReferenceDescriptor as ProjectToProjectReferenceByGuidDescriptor;
                    if (projectToProjectReferenceByGuidDescriptor != null)
                    {
                        // If the cache has no data, the empty array is used and no reference
                        // counts as ignored.
                        IList<ProjectReferenceEntry> ignores = myProjectFileDataCache.GetData(
                            myReferencesProvider, Project, JetBrains.Util.EmptyArray<ProjectReferenceEntry>.Instance);
                        // A reference is dropped only when a cached entry has IsIgnored set and
                        // the same project GUID. Such a reference is also not passed to
                        // FixReferencesWithoutDescriptor.
                        bool isIgnored = ignores.Any(
                            e => e.IsIgnored && e.ProjectGuid == projectToProjectReferenceByGuidDescriptor.ProjectGuid);
                        if (isIgnored)
                        {
                            continue;
                        }
                    }
                    result.Add(Pair.Of(projectReferenceDescriptor, CreateReferenceProperties(reference)));
                }
                else
                    referencesWithoutDescriptor.Add(reference);
            }
            // References that produced no descriptor go to this hook; with the default no-op
            // implementation they do not appear in the result.
            FixReferencesWithoutDescriptor(referencesWithoutDescriptor, result, resolvedReferences);
            return result;
        }

        /// <summary>
        /// Virtual no-op: subclasses can add entries to result for references the base logic could
        /// not describe.
        /// </summary>
        protected virtual void FixReferencesWithoutDescriptor(
            List<Reference> referencesWithoutDescriptor,
            List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> result, [CanBeNull] List<string> resolvedReferences)
        {
        }

        public override void AddAssemblyReference(FileSystemPath assemblyPath)
        {
            CallExpectingChange(() => myVsProject.References.Add(assemblyPath.FullPath));
        }

        public override void AddProjectReference(Project project)
        {
            CallExpectingChange(() => myVsProject.References.AddProject(project));
        }

        public override void RemoveReference(IProjectToModuleReference projectToModuleReference)
        {
            // If the reference cannot be converted to a token there is nothing to match against,
            // so nothing is removed.
            IProjectReferenceToken tokenToRemove = myProjectReferenceFactory.ReferenceToToken(projectToModuleReference);
            if (tokenToRemove == null)
                return;

            Reference referenceToRemove = null;
            foreach (var reference in EnumReferencesSafe(myVsProject))
            {
                // Null is passed for resolvedReferences, so path-less references are not matched
                // by file name here.
                IProjectReferenceDescriptor projectReferenceDescriptor = CreateReferenceDescriptor(reference, myProjectModelSynchronizer, null);
                IProjectReferenceToken token = myProjectReferenceFactory.DescriptorToToken(projectReferenceDescriptor);
                // Only the first matching reference is removed. Calling Equals on tokenToRemove
                // avoids a call on a null token.
                if (tokenToRemove.Equals(token))
                {
                    referenceToRemove = reference;
                    break;
                }
            }
            // When no reference matches, the method returns without changing the project.
            if (referenceToRemove != null)
                CallExpectingChange(referenceToRemove.Remove);
        }

        [CanBeNull]
        public virtual IProjectReferenceDescriptor CreateReferenceDescriptor(Reference reference, ProjectModelSynchronizer projectModelSynchronizer, List<string> resolvedReferences)
        {
            // Project-to-project references are checked first. If the referenced project is
            // unknown to the synchronizer, null is returned and there is no fallback to a file
            // path.
            Project sourceProject = reference.GetSourceProject();
            if (sourceProject != null)
            {
                VSProjectInfo referencedProjectInfo = projectModelSynchronizer.GetProjectInfoByProject(sourceProject);
                if (referencedProjectInfo == null)
                    return null;
				var referencedProjectName = VSProjectUtil.GetReferencedProjectName(sourceProject, reference);
				var projectGuid = referencedProjectInfo.Project.Guid;
				return new ProjectToProjectReferenceByGuidDescriptor(referencedProjectName, projectGuid);
            }

            string referencePath = reference.GetReferencePath();
            // The resolved list is consulted only when the reference reports no path of its own.
            if (string.IsNullOrEmpty(referencePath) && resolvedReferences != null)
                referencePath = FindMatchedPath(resolvedReferences, reference.Name,".dll", ".exe");
            var componentFileSystemPath = FileSystemPath.TryParse(referencePath);
            if (!componentFileSystemPath.IsNullOrEmpty())
            {
                // A path with a .manifest extension (any letter case) becomes a COM reference; any
                // other path becomes an assembly reference.
                if (componentFileSystemPath.ExtensionNoDot.Equals("manifest", StringComparison.OrdinalIgnoreCase))
                    return new ProjectToComAssemblyReferenceDescriptor(componentFileSystemPath);
                return new ProjectToAssemblyReferenceDescriptor(reference.GetAssemblyName(), componentFileSystemPath);
            }
            // Reached when no path could be found, which callers treat as a reference without a
            // descriptor.
            return null;
        }

        private static string FindMatchedPath(List<string> resolvedPaths, string name, params string[] extensions)
        {
            // Extension order outranks list order, so a .dll match anywhere in the list wins over
            // an .exe match that appears earlier.
            foreach (var extension in extensions)
            {
                // The leading backslash forces a whole-file-name match: the name Foo matches
                // C:\lib\Foo.dll but not C:\lib\MyFoo.dll.
                var fileName = string.Format(@"\{0}{1}", name, extension);
                foreach (var path in resolvedPaths)
                {
                    if (path.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                        return path;
                }
            }
            // Also returned when the name is found under none of the extensions.
            return null;
        }

        public static IProjectReferenceProperties CreateReferenceProperties([NotNull] Reference reference)
        {
            bool autoReferenced = false;
            // AutoReferenced exists only on Reference3. It stays false when the cast fails or
            // reading the property throws.
            var reference3 = reference as Reference3;
            if (reference3 != null)
            {
                Logger.CatchIgnore(() =>
                {
                    autoReferenced = reference3.AutoReferenced;
                });
            }

            return new ProjectReferenceProperties
            {
                AliasList = reference.GetAliases(),
                CopyLocal = reference.GetCopyLocal(),
                EmbedInteropTypes = reference.GetEmbedInteropTypes(),
                AutoReferenced = autoReferenced
            };
        }

        private static IEnumerable<Reference> EnumReferencesSafe(VSProject project)
        {
            // SafeEnumerable wraps the automation collection so that enumeration goes through a
            // single helper for both listing and removing references.
            return new SafeEnumerable<Reference>(project.References);
        }
    }
}
