/*
 * Turns a DateTime into a short relative phrase measured against the current local time, such as
 * "in 5 minutes", "3 hours ago" or "yesterday". Once the span passes a week it switches to the
 * short date string. Decorate adds "in" or "ago" depending on whether the moment is in the future
 * or the past.
 */
using System;

namespace JetBrains.Extension
{
  public static class DateTimeEx
  {
    public static string ToRelativeTime(this DateTime dateTime)
    {
      // The span is taken as an absolute value, so the same thresholds below apply to both past
      // and future times.
      var span = dateTime > DateTime.Now ? dateTime - DateTime.Now : DateTime.Now - dateTime;
      var result = "";

      // Under ten seconds no number is shown, giving "seconds ago" or "in seconds".
      if (span.TotalSeconds < 10)
      {
        result = Decorate("seconds", dateTime);
      }
      else if (span.TotalMinutes < 1)
      {
        // The cast truncates, so 59.9 seconds reads "59 seconds ago".
        var seconds = (int) span.TotalSeconds;
        result = Decorate(seconds + " second" + (seconds > 1 ? "s" : string.Empty), dateTime);
      }
      else if (span.TotalHours < 1)
      {
        var minutes = (int) span.TotalMinutes;
        result = Decorate(minutes + " minute" + (minutes > 1 ? "s" : string.Empty), dateTime);
      }
      else if (span.TotalDays < 1)
      {
        // For example, a span of 90 minutes fails TotalHours < 1, passes TotalDays < 1, truncates
        // to 1 and gives "1 hour ago".
        var hours = (int) span.TotalHours;
        result = Decorate(hours + " hour" + (hours > 1 ? "s" : string.Empty), dateTime);
      }
      else if (span.TotalDays < 2)
      {
        // Any span from one day up to just under two days collapses to a single word rather than a
        // count.
        result = dateTime > DateTime.Now ? "tomorrow" : "yesterday";
      }
      else if (span.TotalDays < 7)
      {
        var days = (int) span.TotalDays;
        result = Decorate(days + " day" + (days > 1 ? "s" : string.Empty), dateTime);
      }
      else
      {
        // From seven days on the absolute date is used, formatted by the current culture.
        result = dateTime.ToShortDateString();
      }

      return result;
    }

    private static string Decorate(string delta, DateTime dateTime)
    {
      // A time equal to now counts as past and gets "ago".
      if (dateTime > DateTime.Now)
        return "in " + delta;
      return delta + " ago";
    }
  }
}
