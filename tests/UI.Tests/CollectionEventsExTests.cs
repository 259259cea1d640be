using System;
using JetBrains.Application.ExceptionReport;
using JetBrains.DataFlow;
using JetBrains.UI.Application.ExceptionReport;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The exception browser's pending view is the exception list filtered by status, refiltered on each report's
  /// Changed signal (ExceptionBrowserForm); its Remove button removes the report from the list.
  /// </summary>
  public class CollectionEventsExTests
  {
    [Fact]
    public void AReportRemovedFromTheListLeavesThePendingView()
    {
      Lifetimes.Using(lifetime =>
      {
        var exceptions = new CollectionEvents<ExceptionData>(lifetime, "Exceptions");
        var pending = exceptions.WhereEvents(lifetime, e => e.StatusProperty.Value == ExceptionDataStatus.Created || e.StatusProperty.Value == ExceptionDataStatus.Muted || e.StatusProperty.Value == ExceptionDataStatus.Read, data => data.Changed);
        var report = new ExceptionData(lifetime, Thrown("The widget fell over"));

        exceptions.Add(report);
        Assert.Contains(report, pending);

        exceptions.Remove(report);
        Assert.DoesNotContain(report, pending);
      });
    }

    private static Exception Thrown(string message)
    {
      try
      {
        throw new InvalidOperationException(message);
      }
      catch (Exception e)
      {
        return e;
      }
    }
  }
}
