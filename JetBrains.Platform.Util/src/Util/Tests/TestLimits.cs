/*
 * Shared sizes and iteration counts for randomized tests, plus helpers that repeat an action
 * RandomTryIterations times and that run an action on an STA thread.
 */
using System;
using System.Threading;

namespace JetBrains.Util.Tests
{
  public static class TestLimits
  {
    public static readonly int MinSize = 16;
    public static readonly int MaxSize = 256;

    public static readonly int StringLength = 256;
    public static readonly int RandomTryIterations = 16;
    public static readonly int RichTextBlockLines = 16;

    public static void Repeat(Action action)
    {
      for (var i = 0; i < TestLimits.RandomTryIterations; i++)
      {
        action();
      }
    }

    public static void RunInSta(Action action)
    {
      if (Thread.CurrentThread.GetApartmentState()==ApartmentState.STA)
      {
        action();
        return;
      }

      // Otherwise the action runs on a new STA thread while the caller waits for it; exceptions
      // there are only logged, so the caller never sees them.
      var mainStaThread = new Thread(() =>
                           {
                             try
                             {
                               action();
                             }
                             catch (Exception exception)
                             {
                               Logger.LogException(exception);
                             }
                           });

      mainStaThread.SetApartmentState(ApartmentState.STA);
      mainStaThread.Start();
      mainStaThread.Join();
    }
  }
}
