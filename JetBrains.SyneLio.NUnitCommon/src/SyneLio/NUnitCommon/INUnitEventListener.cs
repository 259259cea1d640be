/*
 * Attaches an output capturer and switches recent-test mode, each call returning an IDisposable.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Util;

namespace JetBrains.SyneLio.NUnitCommon
{
    public interface INUnitEventListener
    {
        IDisposable SetCapturer(StandardOutputsCapturer capturer);
        IDisposable RecentTestMode(bool enabled);
    }
}
