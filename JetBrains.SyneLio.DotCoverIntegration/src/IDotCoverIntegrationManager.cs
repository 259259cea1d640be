/*
 * Contract for the dotCover integration: plugin management and coverage provision plus a settable
 * snapshot storage folder.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.Coverage;
using JetBrains.SyneLio.JetIntegration;

namespace JetBrains.SyneLio.DotCoverIntegration {

  public interface IDotCoverIntegrationManager: IJetPluginManager, ICoverageProvider {

    [NotNull]
    string StorageHomeDirectory { get; set; }
  }
}
