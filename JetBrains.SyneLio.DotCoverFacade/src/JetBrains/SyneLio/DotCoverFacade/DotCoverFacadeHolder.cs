/*
 * Process-wide single instance holding an optional facade that callers assign and must null-check
 * before use.
 */
using JetBrains.Annotations;

namespace JetBrains.SyneLio.DotCoverFacade
{
  public class DotCoverFacadeHolder
  {
    public static readonly DotCoverFacadeHolder Instance = new DotCoverFacadeHolder();

    private DotCoverFacadeHolder()
    {
    }

    [CanBeNull]
    public IDotCoverFacade DotCoverFacade { get; set; }
  }
}
