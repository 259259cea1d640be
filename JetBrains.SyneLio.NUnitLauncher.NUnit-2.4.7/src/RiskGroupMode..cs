/*
 * Lists risk-group modes, including a combined mode and a disabled setting.
 */
using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
	[Serializable]
	[Flags]
	public enum RiskGroupMode
	{
		RECENTLY_FAILED,
		NEW_AND_MODIFIED,
		RECENTLY_FAILED_AND_NEW_AND_MODIFIED,

		DISABLED
	}
}
