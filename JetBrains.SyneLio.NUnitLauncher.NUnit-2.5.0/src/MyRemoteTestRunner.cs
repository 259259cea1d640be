/*
 * Plain RemoteTestRunner subtype that NUnitRunner reports as its runner type.
 */
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class MyRemoteTestRunner : RemoteTestRunner
    {
    }
}
