using System;
using System.IO;
using System.Text;
using JetBrains.Application;

namespace JetBrains.CommandLine.Common.Logging
{
  /// <summary>
  /// The tools' logger: messages go to the console (errors to the error stream). Under the build server a stage is
  /// shown as a block of the build log (blockOpened / blockClosed service messages); elsewhere as plain lines.
  /// </summary>
  [ShellComponent]
  public class ConsoleToolLogger : IToolLogger
  {
    private readonly bool myServiceMessages = ConfiguraionUtils.IsRunningUnderSyneLio;

    private static TextWriter myOut
    {
      get { return Console.Out; }
    }

    private static TextWriter myError
    {
      get { return Console.Error; }
    }

    public bool LogDebug { get; set; }

    public void Debug(string format, params object[] args)
    {
      if (LogDebug)
        myOut.WriteLine(Format(format, args));
    }

    public void Info(string format, params object[] args)
    {
      myOut.WriteLine(Format(format, args));
    }

    public void Warn(string format, params object[] args)
    {
      myOut.WriteLine("Warning: " + Format(format, args));
    }

    public void Error(string format, params object[] args)
    {
      myError.WriteLine("Error: " + Format(format, args));
    }

    public void OpenBlock(string name)
    {
      myOut.WriteLine(myServiceMessages ? string.Format("##synelio[blockOpened name='{0}']", Escape(name)) : name + "...");
    }

    public void CloseBlock(string name)
    {
      myOut.WriteLine(myServiceMessages ? string.Format("##synelio[blockClosed name='{0}']", Escape(name)) : name + " done");
    }

    private static string Format(string format, object[] args)
    {
      return args == null || args.Length == 0 ? format : string.Format(format, args);
    }

    /// <summary>
    /// Service message values escape '|', quote, brackets and line breaks with '|'.
    /// </summary>
    private static string Escape(string value)
    {
      var builder = new StringBuilder();
      foreach (var c in value)
      {
        switch (c)
        {
          case '|': builder.Append("||"); break;
          case '\'': builder.Append("|'"); break;
          case '\n': builder.Append("|n"); break;
          case '\r': builder.Append("|r"); break;
          case '[': builder.Append("|["); break;
          case ']': builder.Append("|]"); break;
          default: builder.Append(c); break;
        }
      }
      return builder.ToString();
    }
  }
}
