/*
 * Persistable settings that carry the user's on/off switch for the integration.
 */
using JetBrains.SyneLio.Utils.Persistence;

namespace JetBrains.SyneLio.JetIntegration
{
  public interface IJetPluginOptions : IPersistable
  {
    bool Enabled { get; set; }
  }
}
