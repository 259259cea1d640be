/*
 * Replaces project references with assembly references while the referenced project is unloaded.
 * Before unloading, it finds every project-to-project reference in the solution that resolves to
 * that project. For each referencing project it builds a reference to the unloaded project's
 * output assembly file, stores the set under the unloaded project's Guid and fires
 * ReferencesToAdd. When that project is loaded or reloaded again, or removed while unloaded, the
 * stored set is taken out of the map and fired on ReferencesToRemove, so each stored set is fired
 * for removal at most once. The Guid-keyed map is the only state these calls share.
 */
namespace JetBrains.ProjectModel.Impl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JetBrains.Annotations;
    using JetBrains.Application;
    using JetBrains.DataFlow;
    using JetBrains.Metadata.Utils;
    using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
    using JetBrains.ProjectModel.Update;
    using JetBrains.Util;

    [SolutionInstanceComponent]
    internal class UnloadedProjectSupportManagerImpl : UnloadedProjectSupportManager
    {
        [NotNull] private readonly ISolution mySolution;
        [NotNull] private readonly IShellLocks myLocks;
        /// <summary>
        /// Fired from BeforeProjectUnloaded with a map from each referencing project to the
        /// assembly descriptor and reference properties that stand in for its project reference.
        /// </summary>
        [NotNull] private readonly ISignal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> myReferencesToAdd;
        /// <summary>
        /// Fired with a stored map once its unloaded project is loaded, reloaded or removed,
        /// carrying the same pairs that ReferencesToAdd carried earlier.
        /// </summary>
        [NotNull] private readonly ISignal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> myReferencesToRemove;

        /// <summary>
        /// Keyed by the Guid of the unloaded project, because AfterProjectReloaded and
        /// BeforeUnloadedProjectRemoved receive only a Guid; each value maps a referencing project
        /// to the pair created for it.
        /// </summary>
        [NotNull] private readonly Dictionary<Guid, Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> myCreatedDescriptors =
            new Dictionary<Guid, Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>>();

        public UnloadedProjectSupportManagerImpl([NotNull] Lifetime lifetime, [NotNull] ISolution solution,
                                                 [NotNull] IShellLocks locks)
        {
            this.mySolution = solution;
            this.myLocks = locks;
            this.myReferencesToAdd =
                new Signal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>>(lifetime,
                                                                                                                 GetType() + "::ReferencesToAdd");
            this.myReferencesToRemove =
                new Signal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>>(lifetime,
                                                                                                                 GetType() + "::ReferencesToRemove");
            // Drops every stored map when the lifetime ends; no removal signal is fired for them
            // then.
            lifetime.AddAction(() => myCreatedDescriptors.Clear());
        }

        public override void AfterProjectLoaded(IProject project)
        {
            using (this.myLocks.UsingReadLock())
            {
                Guid projectGuid = project.Guid;
                // Treated the same as a reload: any pairs stored for this Guid are taken out of
                // the map and fired on ReferencesToRemove.
                this.AfterProjectReloaded(projectGuid);
            }
        }

        public override void BeforeProjectRemoved(IProject project)
        {
            using (this.myLocks.UsingReadLock())
            {
                Guid projectGuid = project.Guid;
                // First clears any pairs created for this project itself while it was unloaded.
                this.BeforeUnloadedProjectRemoved(projectGuid);
                // Then forgets this project as a referencing project in every stored map, so a
                // later reload of the project it referenced fires no pair for it. A map emptied
                // this way stays in the dictionary until its Guid is reloaded or removed, where
                // the IsEmpty check skips the fire.
                this.myCreatedDescriptors.ForEach(guidPair => guidPair.Value.Remove(project));
            }
        }

        #region implemented abstract members of UnloadedProjectSupportManager

        public override ISignal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> ReferencesToAdd
        {
            get { return this.myReferencesToAdd; }
        }

        public override ISignal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> ReferencesToRemove
        {
            get { return this.myReferencesToRemove; }
        }


        public override void AfterProjectReloaded(Guid projectGuid)
        {
            Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> dictionary;
            // No entry means nothing was substituted for this Guid, for example because the
            // project had no output assembly or nothing referenced it.
            if (!this.myCreatedDescriptors.TryGetValue(projectGuid, out dictionary))
            {
                return;
            }
            // Removed before firing, so a second call for the same Guid returns early.
            this.myCreatedDescriptors.Remove(projectGuid);
            // An entry can be empty after BeforeProjectRemoved took out all its referencing
            // projects; firing is skipped then.
            if (dictionary.IsEmpty())
            {
                return;
            }
            this.ReferencesToRemove.Fire(dictionary);
        }

        /// <summary>
        /// Same steps as AfterProjectReloaded: take the stored map out and fire it for removal if
        /// it still has entries.
        /// </summary>
        public override void BeforeUnloadedProjectRemoved(Guid projectGuid)
        {
            Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> dictionary;
            if (!this.myCreatedDescriptors.TryGetValue(projectGuid, out dictionary))
            {
                return;
            }
            this.myCreatedDescriptors.Remove(projectGuid);
            if (dictionary.IsEmpty())
            {
                return;
            }
            this.ReferencesToRemove.Fire(dictionary);
        }

        public override void BeforeProjectUnloaded(IProject unloadedProject)
        {
            using (this.myLocks.UsingReadLock())
            {
                Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> dictionary;
                // Without an output assembly there is no file for the substitute references to
                // point at, so nothing is stored or fired.
                IAssemblyFile outputAssemblyFile = unloadedProject.GetOutputAssemblyFile();
                if (outputAssemblyFile == null)
                {
                    return;
                }
                var projectReferences = new List<IProjectToProjectReference>();
                // Scans every project in the solution and keeps only project-to-project references
                // whose resolve result is the project being unloaded.
                foreach (IProject project in mySolution.GetAllProjects())
                {
                    foreach (
                        IProjectToProjectReference reference in project.GetProjectReferences().OfType<IProjectToProjectReference>())
                    {
                        if (reference.ResolveResult() == unloadedProject)
                        {
                            projectReferences.Add(reference);
                        }
                    }
                }
                // If no project references it, no map entry is created for this Guid.
                if (projectReferences.IsEmpty())
                {
                    return;
                }
                Guid guid = unloadedProject.Guid;
                // Reuses a map left by an earlier unload that was not yet cleared; new pairs are
                // added to it, and the whole map, old entries included, is fired below.
                if (!this.myCreatedDescriptors.TryGetValue(guid, out dictionary))
                {
                    dictionary = new Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>();
                    this.myCreatedDescriptors.Add(guid, dictionary);
                }
                projectReferences.ForEach(reference =>
                                              {
                                                  IProject pr = reference.GetProject();
                                                  // Points at the output file by location, using a new
                                                  // empty AssemblyNameInfo when the file has no
                                                  // assembly name.
                                                  IProjectReferenceDescriptor descriptor =
                                                      new ProjectToAssemblyReferenceDescriptor(
                                                          outputAssemblyFile.AssemblyName ?? new AssemblyNameInfo(),
                                                          outputAssemblyFile.Location);
                                                  // Carries AliasList, CopyLocal and EmbedInteropTypes
                                                  // over from the original reference and always sets
                                                  // AutoReferenced to false.
                                                  IProjectReferenceProperties properties =
                                                      new ProjectReferenceProperties
                                                          {
                                                              AliasList = reference.AliasList,
                                                              CopyLocal = reference.CopyLocal,
                                                              AutoReferenced = false,
                                                              EmbedInteropTypes = reference.EmbedInteropTypes
                                                          };
                                                  // A project with several references to the unloaded
                                                  // project gets one pair, built from the first such
                                                  // reference in the list; a pair already stored by an
                                                  // earlier unload is kept as it is.
                                                  if (!dictionary.ContainsKey(pr))
                                                  {
                                                      dictionary.Add(pr, Pair.Of(descriptor, properties));
                                                  }
                                              });
                // Fires even when every pair already existed in a reused map.
                this.ReferencesToAdd.Fire(dictionary);
            }
        }

        #endregion
    }
}
