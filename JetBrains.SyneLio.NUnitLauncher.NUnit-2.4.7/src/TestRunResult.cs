namespace JetBrains.SyneLio.NUnitLauncher
{
	/// <summary>
	/// Outcome reported for one test.
	/// </summary>
	public enum TestRunResult
	{
		/// <summary>
		/// Test ended with success.
		/// </summary>
		Success,

		/// <summary>
		/// Test failed.
		/// </summary>
		Failed,

		/// <summary>
		/// Test ignored.
		/// </summary>
		Ignored,
	}
}
