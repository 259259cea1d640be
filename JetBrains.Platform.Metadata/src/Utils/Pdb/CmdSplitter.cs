/*
 * Splits a command line into its first word and the remaining arguments. It also detects a
 * trailing output redirection to the given target file, so the caller can handle it rather than
 * pass it on as an argument.
 */
using System;

namespace JetBrains.Metadata.Utils.Pdb
{
  public static class CmdSplitter
  {
    public static Result ParseSrvSrvCmd(string cmd, string targetFile)
    {
      var r = new Result();
      var splitted = cmd.Split(new[]{' '}, 2);

      if (splitted.Length == 0)
        return r;

      r.Command = splitted[0];
      if (splitted.Length == 1)
        return r;

      // Only the last '>' is considered, and the name after it is compared ignoring case and
      // surrounding quotes, spaces and tabs; with no match the whole argument text is kept.
      var argsToSplit = splitted[1].Trim();
      var idx = argsToSplit.LastIndexOf('>');

      if (idx >= 0)
      {
        var outTarget = argsToSplit.Substring(idx +1).Trim('\"', ' ', '\t');
        if (outTarget.Equals(targetFile, StringComparison.OrdinalIgnoreCase))
        {
          r.Arguments = argsToSplit.Substring(0, idx).Trim();
          r.RedirectOutputToTargetFile = true;
          return r;
        }
      }

      r.Arguments = argsToSplit;
      return r;
    }

    public class Result
    {
      public string Command { get; set; }
      public string Arguments { get; set; }
      public bool RedirectOutputToTargetFile { get; set; }
    }
  }
}
