using JetBrains.Annotations;

namespace JetBrains.VsIntegration.Application
{
  /// <summary>
  /// A contract that should be implemented by any implementation of <see cref="JetBrains.VsIntegration.Application.VsApplicationServiceProvider"/>.
  /// <para>This interface exists solely for enabling type-safe extension mechanisms. For example, 
  /// it is a necessary contract for implementing JetBrains.VsIntegration.VsServices.VsServiceProvider.</para>
  /// </summary>
  public interface IExposeVsServices
  {
    /// <summary>
    /// Implementations add their services to the given map; the map must not be null.
    /// </summary>
    void Register([NotNull] VsServiceProviderComponentContainer.VsServiceMap map);
  }
}
