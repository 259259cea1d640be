/*
 * Lists four risk-group modes, numbered in sequence from zero to three.
 */
using System;

namespace JetBrains.SyneLio.NUnitLauncher
{
	[Flags]
	[Serializable]
	public enum RiskGroupMode
	{
		RECENTLY_FAILED = 0,
		NEW_AND_MODIFIED = 1,
		RECENTLY_FAILED_AND_NEW_AND_MODIFIED = 2,
		DISABLED = 3
	}
}
