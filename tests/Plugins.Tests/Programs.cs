/*
 * Finds the repository root by walking up from the test assembly's folder to the folder that holds
 * Program.sln. It then runs an .exe under that root with mono, gathers its stdout and stderr into
 * one text and returns the exit code. It can also write a temporary arguments file for the
 * launcher's "@@ file" form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Plugins.Tests
{
  /// <summary>
  /// Starts a program of bin/ (or any .exe) under Mono and collects its exit code and output.
  /// </summary>
  public static class Programs
  {
    public static readonly string Root = FindRoot();

    public static string Path(string relative)
    {
      return System.IO.Path.Combine(Root, relative);
    }

    public static int Run(string exe, out string output, params string[] args)
    {
      return RunWith(null, null, exe, out output, args);
    }

    /// <summary>
    /// With an environment variable set for the program.
    /// </summary>
    public static int RunWith(string variable, string value, string exe, out string output, params string[] args)
    {
      // The exe path is made absolute under Root, and every part is quoted so that an argument
      // with spaces stays one argument.
      var info = new ProcessStartInfo("mono", Quote(Path(exe)) + " " + string.Join(" ", Array.ConvertAll(args, Quote)));
      info.UseShellExecute = false;
      info.RedirectStandardOutput = true;
      info.RedirectStandardError = true;
      info.WorkingDirectory = Root;
      if (variable != null)
        info.EnvironmentVariables[variable] = value;
      var text = new StringBuilder();
      using (var process = new Process {StartInfo = info})
      {
        // Both handlers append to one builder from reader threads, hence the lock; a null Data
        // marks the end of a stream and is skipped.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // A program still running after 120000 ms is killed; the untimed WaitForExit that follows
        // also lets the asynchronous readers finish before the text is read.
        if (!process.WaitForExit(120000)) process.Kill();
        process.WaitForExit();
        output = text.ToString();
        return process.ExitCode;
      }
    }

    /// <summary>
    /// Writes the launcher's "@@ file" arguments: the run settings with one plug-in entry.
    /// </summary>
    public static string ArgumentsFile(string plugin, string pluginXml)
    {
      var file = System.IO.Path.GetTempFileName();
      File.WriteAllText(file,
        "<args platform-type=\"MSIL\" platform-version=\"Default\"><plugins><plugin name=\"" + plugin +
        "\"><args>" + pluginXml + "</args></plugin></plugins></args>");
      return file;
    }

    private static string Quote(string arg)
    {
      // An inner double quote becomes \" inside the quotes, so a"b is passed as "a\"b".
      return "\"" + arg.Replace("\"", "\\\"") + "\"";
    }

    private static string FindRoot()
    {
      var dir = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(System.IO.Path.Combine(dir, "Program.sln")))
        dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
      return dir;
    }
  }
}
