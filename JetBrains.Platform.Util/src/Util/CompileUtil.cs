/*
 * Compiles C# or Visual Basic source into a library by running the framework's compiler
 * executables as child processes. The compile methods find the compiler through
 * FindFrameworkDirectory, build a quoted command line and pass it to RunCommand. RunCommand waits
 * for the process and throws on a non-zero exit code. The text overloads first write the source to
 * a temporary file owned by a lifetime that ends after the compile.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using JetBrains.DataFlow;

#pragma warning disable 169

namespace JetBrains.Util
{
  public static class CompileUtil
  {
    /// <summary>
    /// Finds the .NET framework directory with the version matching the specified one (not necesseary full)
    /// </summary>
    public static FileSystemPath FindFrameworkDirectory(string version)
    {
      FileSystemPath windows = new FileSystemPath(Environment.GetEnvironmentVariable("SystemRoot"));
      FileSystemPath frameworkRoot = windows.Combine("Microsoft.NET").Combine("Framework");
      // Matches by name prefix, ignoring case. Version "3.5" picks the first child whose name
      // starts with "v3.5", and a shorter value such as "3" takes whichever "v3" directory the
      // listing returns first.
      var dir = frameworkRoot.GetChildDirectories("*").FirstOrDefault(x => x.Name.StartsWith("v" + version, StringComparison.OrdinalIgnoreCase));
      if (dir == null)
      {
        throw new ApplicationException("Can't find .NET " + version + " root");
      }
      return dir;
    }

    public static string RunCommand(FileSystemPath cmd, string args, bool ignoreNonZeroCode)
    {
      Process process = new Process
      {
        StartInfo =
        {
          FileName = cmd.FullPath,
          Arguments = args,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          CreateNoWindow = true,
        }
      };

      process.Start();

      process.BeginOutputReadLine();
      process.BeginErrorReadLine();

      StringBuilder output = new StringBuilder();
      StringBuilder error = new StringBuilder();

      process.OutputDataReceived += (sender, e) => output.AppendLine(e.Data);
      process.ErrorDataReceived += (sender, e) => error.AppendLine(e.Data);

      process.WaitForExit();

      // The result is the trimmed error text, a newline, then the trimmed output, so a clean run
      // usually begins with an empty line. With ignoreNonZeroCode set, this text is returned
      // whatever the exit code.
      string s = error.ToString().Trim() + Environment.NewLine + output.ToString().Trim();
      if (!ignoreNonZeroCode)
      {
        if (process.ExitCode != 0)
        {
          throw new ApplicationException(string.Format("Non exit error code on {0} {1}: {2}", cmd, args, s));
        }
      }
      return s;
    }

    public static void CompileCs(FileSystemPath sourceFile, FileSystemPath outputFile, string[] references = null, bool generateXmlDoc = false, bool generatePdb = false, string framework = "3.5")
    {
      outputFile.Delete();

      FileSystemPath csc = FindFrameworkDirectory(framework).Combine("csc.exe");
      StringBuilder builder = new StringBuilder().AppendFormat("/TARGET:library /UNSAFE /OUT:\"{0}\" /NOLOGO", outputFile.FullPath);

      if (generateXmlDoc)
      {
        builder.AppendFormat(" /DOC:\"{0}\"", outputFile.ChangeExtension(".xml").FullPath);
      }

      if (generatePdb)
      {
        builder.AppendFormat(" /DEBUG");
      }
      
      if (references == null)
      {
        references = EmptyArray<string>.Instance;
      }
            
      // Aggregate appends one /reference switch per entry, and its result selector then adds the
      // quoted source path last. A null list was replaced by an empty one above, so in that case
      // only the source follows the switches.
      StringBuilder cmdLine = references
        .Aggregate(builder, (builder1, reference) => builder1.AppendFormat(" /reference:\"{0}\"", reference),
                   b => b.AppendFormat(" \"{0}\"", sourceFile.FullPath));
      
      RunCommand(csc, cmdLine.ToString(), false);
    }
    
    public static void CompileCs(string text, FileSystemPath outputFile, string[] references = null, bool generateXmlDoc = false, bool generatePdb = false)
    {
      Lifetimes.Using(lt =>
      {
        // The source goes to a temporary .bin file tied to lt, and the compile runs inside the
        // callback while lt is still alive; the framework defaults to 3.5.
        FileSystemPath tempFileName = lt.CreateTemporaryFile(null, ".bin");

        tempFileName.WriteAllText(text);

        CompileCs(tempFileName, outputFile, references, generateXmlDoc, generatePdb);
             
      });
    }


    public static void CompileVb(string text, FileSystemPath outputFile, params string[] references)
    {
      outputFile.Delete();

      // Unlike the C# path, this always asks for an XML doc beside the output, omits /UNSAFE and
      // fixes the framework directory to 3.5.
      FileSystemPath csc = FindFrameworkDirectory("3.5").Combine("vbc.exe");

      Lifetimes.Using(lt =>
      {
        FileSystemPath tempFileName = lt.CreateTemporaryFile(null, ".bin");

        tempFileName.WriteAllText(text);

        FileSystemPath xmlFile = outputFile.ChangeExtension(".xml");

        StringBuilder cmdLine = references
          .Aggregate(
          new StringBuilder().AppendFormat("/TARGET:library /OUT:\"{0}\" /NOLOGO /DOC:\"{1}\"", outputFile.FullPath,
                                           xmlFile.FullPath), (builder, reference) => builder.AppendFormat(" /reference:\"{0}\"", reference),
          b => b.AppendFormat(" \"{0}\"", tempFileName));

        RunCommand(csc, cmdLine.ToString(), false);
      });
    }
  }
}
