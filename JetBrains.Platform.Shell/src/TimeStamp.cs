using System.Threading;

namespace JetBrains.Application
{
	/// <summary>Provides thread-safe time-stamp.</summary>
	public static class TimeStamp
	{
		/// <summary>
		/// Starting at -1 makes the first value 0.
		/// </summary>
		private static int ourCurrentValue = -1;

		/// <summary> Gets the next increment based on the previous one. </summary>
		/// <returns> the next unique value </returns>
		public static int NextValue
		{
			// After int.MaxValue the value wraps to int.MinValue.
			get { return Interlocked.Increment(ref ourCurrentValue); }
		}
	}
}
