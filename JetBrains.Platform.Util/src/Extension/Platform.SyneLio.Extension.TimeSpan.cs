/*
 * Scales time spans by a factor and picks the larger or smaller of two, all through their tick
 * counts.
 */
namespace JetBrains.Extension
{
	using System;

	/// <summary>
	///  Additional arithmetic functions for time spans.
	/// </summary>
	public static class TimeSpanEx
	{
		public static TimeSpan Div(this TimeSpan timespan, double value)
		{
			return timespan.Mul(1.0 / value);
		}

		public static TimeSpan Max(TimeSpan a, TimeSpan b)
		{
			return new TimeSpan(Math.Max(a.Ticks, b.Ticks));
		}

		public static TimeSpan Min(TimeSpan a, TimeSpan b)
		{
			return new TimeSpan(Math.Min(a.Ticks, b.Ticks));
		}

		public static TimeSpan Mul(this TimeSpan timespan, double value)
		{
			// The product is truncated toward zero, so 10 ticks times 0.25 gives 2 ticks.
			return new TimeSpan((long)(timespan.Ticks * value));
		}
	}
}
