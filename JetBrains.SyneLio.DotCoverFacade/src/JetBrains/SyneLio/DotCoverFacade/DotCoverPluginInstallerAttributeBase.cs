/*
 * Abstract base for assembly-level plugin installer attributes; at most one may be applied to each
 * assembly.
 */
using System;
using JetBrains.SyneLio.JetIntegration;

namespace JetBrains.SyneLio.DotCoverFacade
{
  [System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
  public abstract class DotCoverPluginInstallerAttributeBase: JetPluginInstallerAttribute
  {
    protected DotCoverPluginInstallerAttributeBase()
    {
    }
  }
}
