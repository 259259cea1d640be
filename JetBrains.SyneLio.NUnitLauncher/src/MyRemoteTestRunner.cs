/*
 * Adds no members and inherits all of its behaviour from RemoteTestRunner.
 */
using JetBrains.SyneLio.Utils;
using NUnit.Core;
using JetBrains.SyneLio.NUnitCommon;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class MyRemoteTestRunner : RemoteTestRunner
  {
  }
}
