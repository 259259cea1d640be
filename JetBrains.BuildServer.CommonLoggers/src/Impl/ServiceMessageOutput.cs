using System;
using System.IO;
using System.Text;
using JetBrains.Container;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// Writes whole service message lines, one writer at a time, each line flushed at once. Lines go
  /// to Console.Out until <see cref="LoggerModeChanger"/> switches the output to the process's
  /// standard output stream itself.
  /// </summary>
  [ComponentImplementation]
  public class ServiceMessageOutput : IFlushable
  {
    private TextWriter myWriter;

    public void WriteLine(string line)
    {
      lock (this)
      {
        var writer = myWriter ?? Console.Out;
        writer.WriteLine(line);
        writer.Flush();
      }
    }

    public void FlushAndWait()
    {
      lock (this)
      {
        (myWriter ?? Console.Out).Flush();
      }
    }

    /// <summary>
    /// From now on lines go straight to the standard output stream in UTF-8 (no byte order mark),
    /// not through Console.Out, so that redirecting Console.Out never takes service messages.
    /// </summary>
    public void UseStandardOutputStream()
    {
      lock (this)
      {
        if (myWriter != null) return;
        Console.Out.Flush();
        var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        writer.AutoFlush = true;
        myWriter = writer;
      }
    }
  }

  /// <summary>
  /// A component the MSBuild logger hands to its per-project containers; callers use no members of
  /// it.
  /// </summary>
  public interface IPausable
  {
  }

  /// <summary>
  /// Apart from the output: the per-project containers get it registered once more, and must not
  /// get a second IFlushable with it.
  /// </summary>
  [ComponentImplementation]
  public class Pausable : IPausable
  {
  }
}
