/*
 * Splits a command line into the program and its arguments, and detects whether the arguments end
 * in an output redirection to a given target file.
 */
using System;

namespace JetBrains.Metadata.Utils.Pdb.SrcSrv
{
  public static class CmdSplitter
  {
    public class Result
    {
      public string Command { get; set; }
      public string Arguments { get; set; }
      public bool RedirectOutputToTargetFile { get; set; }
    }

    public static Result ParseSrcSrvCmd(string cmd, string targetFile)
    {
      Result result = new Result();

      // Only the first space separates command from arguments; tabs do not, and a leading space
      // yields an empty Command.
      string[] splitted = cmd.Split(new[] {'\x0020'}, 2);
      if (splitted.Length == 0)
        return result;

      result.Command = splitted[0];

      if (splitted.Length == 1)
        return result;

      string args = splitted[1].Trim();
      // For arguments `get x > "C:\a.cs"` with targetFile C:\a.cs, Arguments becomes "get x" and
      // the redirect flag is set. The target is compared case-insensitively after trimming quotes,
      // spaces and tabs. Any other target leaves the whole trimmed string, '>' included, as
      // Arguments.
      int redirectionIndex = args.LastIndexOf('>');
      if (redirectionIndex >= 0)
      {
        string redirection = args.Substring(redirectionIndex + 1).Trim('\x0022', '\x0020', '\x0009');
        if (redirection.Equals(targetFile, StringComparison.OrdinalIgnoreCase))
        {
          result.Arguments = args.Substring(0, redirectionIndex).Trim();
          result.RedirectOutputToTargetFile = true;

          return result;
        }
      }

      result.Arguments = args;
      return result;
    }
  }
}
