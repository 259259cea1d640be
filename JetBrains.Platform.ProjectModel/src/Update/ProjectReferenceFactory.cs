/*
 * Converts both reference descriptors and live project references into IProjectReferenceToken
 * values, so the updater can match a wanted reference with an existing one by Equals. Descriptor
 * types that are already tokens are returned as they are. Live references of recognized
 * implementation types become a new descriptor built from their target data. Anything else yields
 * null, and the updater then neither matches nor removes that reference.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update.SdkReferences;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update {
  [SolutionInstanceComponent]
  public class ProjectReferenceFactory {
    private readonly SdkReferenceFactory mySdkReferenceFactory;

    public ProjectReferenceFactory(SdkReferenceFactory sdkReferenceFactory) {
      mySdkReferenceFactory = sdkReferenceFactory;
    }

    [CanBeNull]
    public virtual IProjectReferenceToken DescriptorToToken(IProjectReferenceDescriptor descriptor) {
      // Five descriptor types are recognized; each is cast to the token interface, and the SDK one
      // goes through ISdkReferenceToken.
      if (descriptor is ProjectToProjectReferenceByGuidDescriptor) {
        return (IProjectReferenceToken) descriptor;
      }
      if (descriptor is ProjectToProjectReferenceByPointerDescriptor) {
        return (IProjectReferenceToken) descriptor;
      }
      if (descriptor is ProjectToAssemblyReferenceDescriptor) {
        return (IProjectReferenceToken) descriptor;
      }
      if (descriptor is ProjectToComAssemblyReferenceDescriptor) {
        return (IProjectReferenceToken) descriptor;
      }
      if (descriptor is ProjectToSdkReferenceDescriptor) {
        return (ISdkReferenceToken) descriptor;
      }
      return null;
    }

    [CanBeNull]
    public virtual IProjectReferenceToken ReferenceToToken(IProjectToModuleReference reference) {
      // The type tests run top to bottom and the first match wins, so a class that derives from
      // two of the tested types is converted by the earlier test.
      var projectToProjectReferenceByGuid = reference as GuidProjectReference;
      if (projectToProjectReferenceByGuid != null) {
        return new ProjectToProjectReferenceByGuidDescriptor(projectToProjectReferenceByGuid.ReferencedProjectName, projectToProjectReferenceByGuid.ReferencedProjectGuid);
      }

      var projectToProjectReferenceByPointer = reference as SimpleProjectToProjectReference;
      if (projectToProjectReferenceByPointer != null) {
        var targetProjectPointer = projectToProjectReferenceByPointer.TargetProjectPointer;
        // Pointer references need the owning project's pointer manager to wrap the target pointer.
        var pointerManager = reference.GetProject().GetComponent<ProjectModelElementPointerManager>();
        return new ProjectToProjectReferenceByPointerDescriptor(new ProjectPointerByProjectModelElementPointer(targetProjectPointer, pointerManager));
      }

      var referenceToComAssembly = reference as ProjectToComAssemblyReference;
      if (referenceToComAssembly != null) {
        return new ProjectToComAssemblyReferenceDescriptor(referenceToComAssembly.ManifestFilePath);
      }

      var referenceToAssembly = reference as ProjectToAssemblyReference;
      if (referenceToAssembly != null) {
        // A missing hint location becomes the empty path, so an assembly referenced only by name
        // gives its name plus FileSystemPath.Empty.
        return new ProjectToAssemblyReferenceDescriptor(referenceToAssembly.ReferenceTarget.AssemblyName, referenceToAssembly.ReferenceTarget.HintLocation ?? FileSystemPath.Empty);
      }

      var sdkReference = reference as SdkReferenceImpl;
      if (sdkReference != null) {
        // The SDK token keeps the SDK factory along with the SDK name and manifest path.
        return new ProjectToSdkReferenceDescriptor(mySdkReferenceFactory, sdkReference.SdkReferenceInfo.SdkName, sdkReference.SdkReferenceInfo.SdkManifestPath);
      }

      return null;
    }
  }
}
