/*
 * Visitor over project model change deltas with one method per kind: general, item, project
 * reference, assembly reference, solution, assembly, assembly file and SDK reference.
 */
namespace JetBrains.ProjectModel {
  public interface IProjectModelChangeDeltaVisitor {
    void VisitDelta(ProjectModelChange changeDelta);
    void VisitItemDelta(ProjectItemChange change);
    void VisitProjectReferenceDelta(ProjectReferenceChange projectReferenceChange );
    void VisitAssemblyReferenceDelta(AssemblyReferenceChange assemblyReferenceChange);
    void VisitSolutionDelta(SolutionChange change );
    void VisitAssemblyDelta(AssemblyChange assemblyChange);
    void VisitAssemblyFileDelta(AssemblyFileChange change);
    void VisitSdkReferenceDelta(ProjectSdkReferenceChange projectSdkReferenceChange);
  }
}
