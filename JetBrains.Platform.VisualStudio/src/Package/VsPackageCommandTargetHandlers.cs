/*
 * Holds one collection of exec handlers and one of query-status handlers, both created in the
 * constructor with the same lifetime and exposed as readonly fields of an environment component
 * shared at product level.
 */
namespace JetBrains.VsIntegration.Package
{
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.Env;
  using JetBrains.DataFlow;

  [EnvironmentComponent(Sharing.Product)]
  public class VsPackageCommandTargetHandlers
  {
    [NotNull] public readonly CollectionEvents<VsPackageSdkStub.ExecHandler> ExecHandlers;
    [NotNull] public readonly CollectionEvents<VsPackageSdkStub.QueryStatusHandler> QueryStatusHandlers;

    public VsPackageCommandTargetHandlers([NotNull] Lifetime lifetime)
    {
      // Rejecting a null lifetime first means neither collection is ever built without one.
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      // The name string joins class and field names.
      ExecHandlers = new CollectionEvents<VsPackageSdkStub.ExecHandler>(lifetime, "VsPackageCommandTargetHandlers::ExecHandlers");
      QueryStatusHandlers = new CollectionEvents<VsPackageSdkStub.QueryStatusHandler>(lifetime, "VsPackageCommandTargetHandlers::QueryStatusHandlers");
    }
  }
}
