using JetBrains.Annotations;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces
{
  /// <summary>
  /// Common part of the references to an assembly (from a project or from another assembly): the
  /// target, the solution and the property bag; the owner and the checks are the subclass's.
  /// </summary>
  public abstract class ModuleToAssemblyReferenceBase : UserDataHolder, IModuleToAssemblyReference
  {
    [NotNull] private readonly AssemblyReferenceTarget myReferenceTarget;

    protected ModuleToAssemblyReferenceBase([NotNull] AssemblyReferenceTarget referenceTarget)
    {
      myReferenceTarget = referenceTarget;
    }

    [NotNull]
    public AssemblyReferenceTarget ReferenceTarget
    {
      get { return myReferenceTarget; }
    }

    public abstract IModule OwnerModule { get; }

    public abstract void Accept(ProjectVisitor projectVisitor);

    public abstract bool IsValid();

    public abstract void AssertIsValid();

    public virtual ISolution GetSolution()
    {
      var owner = OwnerModule;
      return owner != null ? owner.GetSolution() : null;
    }

    public object GetProperty(Key propertyName)
    {
      return GetData((Key<object>) propertyName);
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      PutData((Key<object>) propertyName, propertyValue);
    }

    public virtual void Dispose()
    {
    }

    public virtual string Name
    {
      get { return myReferenceTarget.AssemblyName.Name; }
    }

    public override string ToString()
    {
      return string.Format("{0} -> {1}", OwnerModule, myReferenceTarget);
    }
  }
}
