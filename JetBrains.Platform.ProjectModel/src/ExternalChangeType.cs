/*
 * Bit flags naming which kinds of external change hit a file.
 */
using System;

namespace JetBrains.ProjectModel {
	[Flags]
	public enum ExternalChangeType {
		NONE = 0,
		TIMESTAMP = 1,
		EXISTS = 2,
		READONLY = 4
	}
}
