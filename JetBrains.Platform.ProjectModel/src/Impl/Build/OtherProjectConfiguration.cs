/*
 * Concrete managed configuration that adds nothing to ManagedProjectConfiguration.
 */
namespace JetBrains.ProjectModel.Impl.Build
{
  public class OtherProjectConfiguration : ManagedProjectConfiguration
  {}
}
