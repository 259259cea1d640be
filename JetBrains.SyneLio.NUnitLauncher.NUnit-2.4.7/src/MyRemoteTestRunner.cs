/*
 * RemoteTestRunner subclass adding nothing, which NUnitRunner returns as its runner type.
 */
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
	public class MyRemoteTestRunner : RemoteTestRunner
	{
		public MyRemoteTestRunner()
			: base()
		{
		}
	}
}
