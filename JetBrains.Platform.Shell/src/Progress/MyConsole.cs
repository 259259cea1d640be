using System;

namespace JetBrains.Application.Progress
{
  /// <summary>
  /// The console that the command-line progress indicator redraws on. Clearing needs a real
  /// console: when the output is redirected to a file or a pipe, the lines are only appended.
  /// </summary>
  internal static class MyConsole
  {
    private static bool ourCanClear;

    public static void Initialize()
    {
      ourCanClear = !Console.IsOutputRedirected;
    }

    public static void Clear()
    {
      if (ourCanClear)
        Console.Clear();
    }
  }
}
