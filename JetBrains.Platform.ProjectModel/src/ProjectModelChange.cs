/*
 * Base class for a tree of change deltas. Each delta holds one element, a ChangeType flag set,
 * property changes, child deltas keyed by element, and a link to its parent, which is set when the
 * delta becomes a child. Subclasses build parent deltas in Propagate, and the static Merge folds
 * several deltas for the same element into one tree by combining flags and children recursively.
 * Queries such as GetSolution and GetOldProject walk up the parent links, while Accept and the
 * visitors walk down the children. Dump writes the tree as indented text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
    /// <summary>
    /// Base class for project model element change deltas.
    /// </summary>
    public abstract class ProjectModelChange
    {
        /// <summary>
        /// Custom empty list to prevent allocation and speed up iteration code.
        /// </summary>
        public static readonly ProjectModelChange[] EMPTY_DELTAS = new ProjectModelChange[0];

        #region Fields

        /// <summary>
        /// This field is not readonly because Merge replaces it with the merged property changes.
        /// </summary>
        [NotNull]
        private PropertyChangeSupport myPropertyChangeSupport = new PropertyChangeSupport();

        /// <summary>
        /// Children are keyed by element, so a delta has at most one child per element, and Merge
        /// relies on this to match children.
        /// </summary>
        [NotNull]
        private readonly Dictionary<IProjectModelElement, ProjectModelChange> myChildrenDeltas;

        [NotNull]
        private readonly IProjectModelElement myProjectModelElement;

        private ProjectModelChangeType myChangeType;

        /// <summary>
        /// The parent is set only by the constructor of the parent or by Merge when it adopts a
        /// child, and it stays null on a root delta.
        /// </summary>
        [CanBeNull]
        private ProjectModelChange myParentDelta;

        /// <summary>
        /// Gets or sets the state of this change for a specific model element.
        /// </summary>
        internal ProjectModelChangeType ChangeType
        {
            get { return myChangeType; }
            set { myChangeType = value; }
        }

        [NotNull]
        public PropertyChangeSupport PropertyChangeSupport
        {
            get { return myPropertyChangeSupport; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of <see cref="ProjectModelChange"/>.
        /// </summary>
        /// <param name="childrenDeltas">The sub deltas of this delta. <b>Cannot</b> be <c>null</c>.</param>
        /// <param name="projectModelElement">The corresponding project model element. <b>Cannot</b> be <c>null</c>.</param>
        /// <param name="changeType">State of this change, must be one of
        ///   <see cref="ProjectModelChangeType"/>.<c>ADDED</c>, 
        ///   <see cref="ProjectModelChangeType"/>.<c>REMOVED</c>, or 
        ///   <see cref="ProjectModelChangeType"/>.<c>NONE</c>.</param>
        protected ProjectModelChange([NotNull] IList<ProjectModelChange> childrenDeltas,
                                     [NotNull] IProjectModelElement projectModelElement,
                                     ProjectModelChangeType changeType)
        {
            // Dictionary.Add throws if two of the given children share an element. Each child's
            // parent is overwritten with this delta, so a delta passed to two parents keeps only
            // the later one as its parent.
            myChildrenDeltas = new Dictionary<IProjectModelElement, ProjectModelChange>();
            foreach (var childrenDelta in childrenDeltas)
                myChildrenDeltas.Add(childrenDelta.ProjectModelElement, childrenDelta);
            myProjectModelElement = projectModelElement;
            ChangeType = changeType;

            foreach (var childrenDelta in childrenDeltas)
                childrenDelta.myParentDelta = this;
        }

        #endregion

        #region Propagation & Coalescing

        /// <summary>
        /// Propagate from a lower level change to an upper level. E.g., AssemblyFileDelta to
        /// AssemblyDelta, AssemblyReferenceDelta to AssemblyDelta.
        /// </summary>
        [NotNull]
        public abstract ProjectModelChange Propagate();

        /// <summary>
        /// Collects the files affected by this change.
        /// </summary>
        /// <param name="affectedSolutionFiles">The collected files.</param>
        protected virtual void CollectAffectedSolutionFiles([NotNull] JetHashSet<IProjectFile> affectedSolutionFiles)
        {
        }

        /// <summary>
        /// The walk stops at the first delta in the chain whose element is a project. For example,
        /// a file delta under an ADDED project delta returns true, and it returns false when no
        /// project appears up to the root.
        /// </summary>
        protected bool IsOpeningOrClosingProject()
        {
            for (var delta = this; delta != null; delta = delta.ParentDelta)
            {
                var project = delta.ProjectModelElement as IProject;
                if (project != null)
                    return delta.IsAdded || delta.IsRemoved;
            }
            return false;
        }

        /// <summary>
        /// The visitor's callbacks are left unset, so only the override acts. base.VisitDelta
        /// recurses into the children first, which means every child adds its files before the
        /// delta itself does.
        /// </summary>
        private class MyCollectFilesVisitor : RecursiveProjectModelChangeDeltaVisitor
        {
            [NotNull] private readonly JetHashSet<IProjectFile> myResult;

            public MyCollectFilesVisitor(JetHashSet<IProjectFile> result)
            {
                myResult = result;
            }

            public override void VisitDelta(ProjectModelChange changeDelta)
            {
                base.VisitDelta(changeDelta);
                changeDelta.CollectAffectedSolutionFiles(myResult);
            }
        }

        [NotNull]
        public ICollection<IProjectFile> GetAffectedSolutionFiles()
        {
            // The hash set collapses files that several deltas in the tree report.
            var affectedSolutionFiles = new JetHashSet<IProjectFile>();
            Accept(new MyCollectFilesVisitor(affectedSolutionFiles));
            return affectedSolutionFiles;
        }

        [CanBeNull]
        public IProject GetNewProject()
        {
            // Unlike GetOldProject, this method is not virtual, so subclass overrides of
            // GetOldProject do not change what it finds.
            var project = ProjectModelElement as IProject;
            if (project != null)
                return project;
            return ParentDelta == null ? null : ParentDelta.GetNewProject();
        }

        [CanBeNull]
        protected IProjectFile GetNewProjectFile()
        {
            // The result is null when no delta from here to the root has a project element.
            var project = GetNewProject();
            return project == null ? null : project.ProjectFile;
        }

        [CanBeNull]
        protected IProjectFile GetOldProjectFile()
        {
            var project = GetOldProject();
            return project == null ? null : project.ProjectFile;
        }

        [CanBeNull]
        protected IProjectFile GetSolutionFile()
        {
            // The result is null when no delta from here to the root has a solution element.
            var solution = GetSolution();
            return solution == null ? null : solution.SolutionFile;
        }

        /// <summary>
        /// Merges the deltas, which comes as the result of range change notification, when the project's items
        /// gets included in the new folder range (constained to indices i0...i1). The coalescing algorithm treats
        /// (i0..i1) to be a single "virtual" item which only has a single delta which corresponds to the addition/removal
        /// and sub operations based on item range changes notification.
        /// </summary>
        /// <param name="firstDeltas">Deltas of the first change.</param>
        /// <param name="secondDeltas">Deltas of the second change.</param>
        /// <returns>Merged deltas.</returns>
        [NotNull]
        public static IList<ProjectModelChange> Merge([NotNull] IList<ProjectModelChange> firstDeltas,
                                                      [NotNull] IList<ProjectModelChange> secondDeltas)
        {
            // The combined list decides whether everything folds into a single delta, and the
            // original lists are kept for the fallback.
            List<ProjectModelChange> deltas = firstDeltas.Then(secondDeltas);

            // If both lists are empty, the shared EMPTY_DELTAS array is returned instead of a new
            // list.
            if (deltas.Count == 0)
                return EMPTY_DELTAS;

            bool isMergingFailed = false;
            ProjectModelChange resultDelta = deltas[0];
            // Everything is folded into the first delta. For example, [A ADDED] merged with [A
            // PROPERTIES] for the same element gives one delta with ADDED|PROPERTIES. Deltas for
            // two different elements cannot merge, so both lists are returned.
            for (int i = 1; i < deltas.Count; i++)
            {
                ProjectModelChange current = deltas[i];
                // Merge changes resultDelta in place, so on the fallback path the first delta
                // keeps whatever it absorbed before the failing pair.
                if (resultDelta.CanMerge(current))
                    resultDelta = resultDelta.Merge(current);
                else
                {
                    isMergingFailed = true;
                    break;
                }
            }

            List<ProjectModelChange> result;

            if (isMergingFailed)
            {
                result = new List<ProjectModelChange>(firstDeltas.Count + secondDeltas.Count);
                result.AddRange(firstDeltas);
                result.AddRange(secondDeltas);
            }
            else
                result = new List<ProjectModelChange> {resultDelta};

            return result;
        }

        [CanBeNull]
        private ProjectModelChange FindChild(IProjectModelElement element)
        {
            ProjectModelChange change;
            myChildrenDeltas.TryGetValue(element, out change);
            return change;
        }

        /// <summary>
        /// Elements are compared by reference, and any MOVED_IN or MOVED_OUT delta on either side
        /// blocks merging at the top level.
        /// </summary>
        private bool CanMerge([NotNull] ProjectModelChange other)
        {
            return ProjectModelElement == other.ProjectModelElement &&
                   other.ChangeType != ProjectModelChangeType.MOVED_IN &&
                   other.ChangeType != ProjectModelChangeType.MOVED_OUT &&
                   ChangeType != ProjectModelChangeType.MOVED_IN &&
                   ChangeType != ProjectModelChangeType.MOVED_OUT;
        }

        [NotNull]
        protected virtual ProjectModelChange Merge([NotNull] ProjectModelChange other)
        {
            // The flags are ORed together, and DOES_EXIST is dropped as soon as any add, remove or
            // move flag is present. For example, DOES_EXIST|PROPERTIES merged with ADDED gives
            // ADDED|PROPERTIES.
            myChangeType |= other.myChangeType;
            if ((myChangeType & (ProjectModelChangeType.ADDED | ProjectModelChangeType.REMOVED
                | ProjectModelChangeType.MOVED_OUT | ProjectModelChangeType.MOVED_IN)) != 0)
            {
                // Strip the "existing" status if the element is added/removed or moves within the project item tree.
                myChangeType &= ~ProjectModelChangeType.DOES_EXIST;
            }
            myPropertyChangeSupport = myPropertyChangeSupport.Merge(other.PropertyChangeSupport);
            // A child of other with no matching element here is adopted and given this delta as
            // its parent. A matching child is merged recursively without the CanMerge check, so
            // moved children still merge.
            foreach (var otherDelta in other.myChildrenDeltas.Values)
            {
                var thisDelta = FindChild(otherDelta.ProjectModelElement);
                if (thisDelta == null)
                {
                    ProjectModelChange valueToAdd = otherDelta;
                    valueToAdd.myParentDelta = this;
                    myChildrenDeltas.Add(otherDelta.ProjectModelElement, valueToAdd);
                }
                else
                    thisDelta.Merge(otherDelta);
            }

            // After adoption, every child must point back to this delta as its parent, or the
            // assertion fails.
            foreach (var delta in myChildrenDeltas.Values)
            {
                Assertion.Assert(delta.myParentDelta == this, "delta.myParentDelta == this");
            }

            return this;
        }

        #endregion

        #region Additional Properties

        /// <summary>
        /// This returns the dictionary's live value view, not a copy, so later merges show up in
        /// it.
        /// </summary>
        [NotNull]
        public Dictionary<IProjectModelElement, ProjectModelChange>.ValueCollection GetChildren()
        {
            return myChildrenDeltas.Values;
        }

        [NotNull]
        public IProjectModelElement ProjectModelElement
        {
            get { return myProjectModelElement; }
        }

        [CanBeNull]
        public ProjectModelChange ParentDelta
        {
            get { return myParentDelta; }
        }

        public bool ContainsChangeType(ProjectModelChangeType changeType)
        {
            // This is true if any bit of the argument is set, whereas the Is properties require
            // every bit of their flag.
            return (ChangeType & changeType) != 0;
        }

        #region Visitor

        /// <summary>
        /// The base Accept calls the generic VisitDelta, and subclasses override it to call their
        /// own specific Visit method.
        /// </summary>
        public virtual void Accept([NotNull] IProjectModelChangeDeltaVisitor visitor)
        {
            visitor.VisitDelta(this);
        }

        #endregion

        #region Utility Routines

        /// <returns>
        /// Current solution. If not in the solution part of the model, returns <c>null</c>.
        /// </returns>
        [CanBeNull]
        public ISolution GetSolution()
        {
            // The walk goes up the parent links and returns the nearest solution element, or null
            // at the root.
            var solution = ProjectModelElement as ISolution;
            if (solution != null)
                return solution;

            var parentDelta = ParentDelta;
            return parentDelta == null ? null : parentDelta.GetSolution();
        }

        /// <summary>
        /// Subclasses can override this to find the project some other way, as
        /// ProjectSdkReferenceChange does when the reference is not removed.
        /// </summary>
        [CanBeNull]
        public virtual IProject GetOldProject()
        {
            var project = ProjectModelElement as IProject;
            if (project != null)
                return project;

            var parentDelta = ParentDelta;
            return parentDelta == null ? null : parentDelta.GetOldProject();
        }

        #endregion

        #region Dumpers

        private string GetPropertyChanges()
        {
            var buffer = new StringBuilder();
            var changed = myPropertyChangeSupport.GetChangedProperties();
            // Sorting by property type name keeps the dump stable. Each entry ends with ", ", and
            // the whole block is wrapped in " {…}" only when at least one property changed.
            foreach (var changedProperty in
                changed.OrderBy(x => x.PropertyType.FullName))
            {
                buffer.AppendFormat("(Type:{0}, old:{1}, new:{2}), ",
                                    changedProperty.PropertyType.FullName,
                                    changedProperty.OldValue,
                                    changedProperty.NewValue);
            }
            string result = buffer.ToString();
            if (result != string.Empty)
                result = " {" + result + "}";
            return result;
        }

        private void DumpInternal([NotNull] TextWriter to, int level)
        {
            // Each level of depth indents by two spaces.
            to.Write(new string(' ', level * 2));
            to.WriteLine("Type:{0} Element:{1} Path:{2} {3}{4}",
                         ChangeType,
                         ElementDescription,
                         ElementPath,
                         GetExtendedDump(),
                         GetPropertyChanges());
            // Children are sorted by element name and then by path, so the output does not depend
            // on the order of the dictionary.
            foreach (var projectModelChange in myChildrenDeltas.Values.OrderBy(change => change.ProjectModelElement.Name).ThenBy((delta => delta.ElementPath)))
            {
                projectModelChange.DumpInternal(to, level + 1);
            }
        }

        [NotNull]
        protected virtual string GetExtendedDump()
        {
            return string.Empty;
        }

        public void Dump([NotNull] TextWriter to)
        {
            DumpInternal(to, 0);
        }

        [NotNull]
        public string Dump()
        {
            // The writer is disposed after its text has been taken.
            using (StringWriter writer = new StringWriter())
            {
                Dump(writer);
                return writer.ToString();
            }
        }

        #endregion

        /// <summary>
        /// This is the identifying text that DumpInternal prints and uses as the secondary sort key
        /// for children.
        /// </summary>
        protected abstract string ElementPath { get; }

        protected abstract string ElementDescription { get; }
        
        #endregion

        #region Properties

        public bool IsOpeningSolution
        {
            get
            {
                // The property is true if this delta or any ancestor has a solution element with
                // the ADDED flag. A solution delta that is not added still defers to its parents.
                var solution = ProjectModelElement as ISolution;
                if (solution != null && IsAdded)
                    return true;
                var parentDelta = ParentDelta;
                return parentDelta != null && parentDelta.IsOpeningSolution;
            }
        }

        public bool IsClosingSolution
        {
            get
            {
                // The property is true if this delta or any ancestor has a solution element with
                // the REMOVED flag.
                var solution = ProjectModelElement as ISolution;
                if (solution != null && IsRemoved)
                    return true;

                var parentDelta = ParentDelta;
                return parentDelta != null && parentDelta.IsClosingSolution;
            }
        }

        public bool IsAdded
        {
            // Each Is property requires every bit of its flag constant to be set in the current
            // change type.
            get { return (myChangeType & ProjectModelChangeType.ADDED) == ProjectModelChangeType.ADDED; }
        }

        public bool IsRemoved
        {
            get { return (myChangeType & ProjectModelChangeType.REMOVED) == ProjectModelChangeType.REMOVED; }
        }

        public bool IsMovedOut
        {
            get { return (myChangeType & ProjectModelChangeType.MOVED_OUT) == ProjectModelChangeType.MOVED_OUT; }
        }

        public bool IsMovedIn
        {
            get { return (myChangeType & ProjectModelChangeType.MOVED_IN) == ProjectModelChangeType.MOVED_IN; }
        }

        public bool IsExternallyChanged
        {
            get
            {
                return (myChangeType & ProjectModelChangeType.EXTERNAL_CHANGE) ==
                       ProjectModelChangeType.EXTERNAL_CHANGE;
            }
        }

        public bool IsSubtreeChanged
        {
            get { return (myChangeType & ProjectModelChangeType.SUBTREE) == ProjectModelChangeType.SUBTREE; }
        }

        public bool IsPropertiesChanged
        {
            get { return (myChangeType & ProjectModelChangeType.PROPERTIES) == ProjectModelChangeType.PROPERTIES; }
        }

        #endregion
    }
}
