/*
 * Turns the text of a source-server stream into a SrcSrvInfo. Lines are trimmed and blank ones
 * skipped. Header lines starting "SRCSRV: ini", "variables", "source files" or "end" switch the
 * current section. Other lines go to that section: key=value pairs for ini and variables, whole
 * lines for source files. Lines before any header or after "end" are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb
{
  // ReSharper disable once CheckNamespace
  public class SrcSrvInfoParser
  {
    private enum ReadState
    {
      /// <summary>
      /// In None, data lines are ignored.
      /// </summary>
      None,
      Ini,
      Variables,
      SourceFiles
    }

    private static void ReadKeyValue(String line, IDictionary<String, String> dictionary)
    {
      // Splits only at the first '=', so "X=a=b" yields key "X" and value "a=b"; lines without '='
      // are skipped. Dictionary.Add throws on a repeated key.
      var keyValue = line.Split(new[] {'='}, 2);
      if (keyValue.Length == 2)
        dictionary.Add(keyValue[0], keyValue[1]);
    }

    public static SrcSrvInfo ParsePdbStream(TextReader stream)
    {
      var ini = new Dictionary<String, String>();
      var variables = new Dictionary<String, String>();
      String line;
      var state = ReadState.None;
      var sourceFiles = new List<String>();
      while ((line = stream.ReadLine()) != null)
      {
        line = line.Trim();
        if (line.Length == 0) continue;

        // Headers are tested before the section switch, so header lines never become data.
        if (line.StartsWith("SRCSRV: source files ----"))
          state = ReadState.SourceFiles;
        else if (line.StartsWith("SRCSRV: ini ----"))
          state = ReadState.Ini;
        else if (line.StartsWith("SRCSRV: end ----"))
          state = ReadState.None;
        else if (line.StartsWith("SRCSRV: variables ----"))
          state = ReadState.Variables;
        else
          switch (state)
          {
            case ReadState.Ini:
              ReadKeyValue(line, ini);
              break;
            case ReadState.Variables:
              ReadKeyValue(line, variables);
              break;
            case ReadState.SourceFiles:
              sourceFiles.Add(line);
              break;
          }
      }

      return new SrcSrvInfo(ini, variables, sourceFiles.ToArray());
    }
  }
}
