/*
 * Abstract contract for pointers to project model elements that can be created from an element or
 * a persistent id. They can be resolved back to an element, turned into an id, grouped by target
 * and dumped. Concrete instances are taken from the solution's components.
 */
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
    /// <summary>
    /// Allows to create stable pointers to IProjectModelElement instances.
    /// </summary>
    public abstract class ProjectModelElementPointerManager {
        [NotNull]
        public abstract IProjectModelElementPointer CreatePointer([NotNull] IProjectModelElement element);

        [NotNull]
        public abstract IProjectModelElementPointer CreatePointer(string persistentId);

        /// <summary>
        /// Both the pointer and the result may be null, according to the annotations.
        /// </summary>
        [CanBeNull]
        public abstract IProjectModelElement GetValidProjectModelElement([CanBeNull] IProjectModelElementPointer pointer);

        [CanBeNull]
        public abstract string GetPersistentId(IProjectModelElementPointer pointer);

        /// <summary>
        /// Returns every pointer whose target is the same element as the given pointer's.
        /// </summary>
        public abstract IList<IProjectModelElementPointer> GetAllPointersToTheSameElement(IProjectModelElementPointer pointer);

        public abstract void Dump(TextWriter writer, FileSystemPath basePath);

        /// <summary>
        /// Resolves whichever implementation is registered as a component of the given solution.
        /// </summary>
        public static ProjectModelElementPointerManager GetInstance(ISolution solution) {
            return solution.GetComponent<ProjectModelElementPointerManager>();
        }
    }
}
