/*
 * Parses the text of a source server stream line by line into a SrcSrvInfo. Marker lines switch
 * between the ini, variables and source files sections. Trimmed non-empty lines are then stored as
 * key/value pairs or as raw component lines, depending on the current section. Lines outside any
 * section are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Utils.Pdb.SrcSrv
{
  public class SrcSrvInfoParser
  {
    private static void ReadKeyValue(string line, IDictionary<string, string> dictionary)
    {
      // The line is split at the first '=' only, so values may contain '='. Lines without '=' are
      // dropped. A repeated key makes Dictionary.Add throw.
      var arr = line.Split(new[] {'='}, 2);
      if (arr.Length == 2)
      {
        dictionary.Add(arr[0], arr[1]);
      }
    }

    [NotNull]
    public static SrcSrvInfo ParsePdbStream([NotNull] TextReader stream)
    {
      var ini = new Dictionary<string, string>();
      var vars = new Dictionary<string, string>();

      string line;
      ReadState state = ReadState.None;
      var files = new List<string>();
      while ((line = stream.ReadLine()) != null)
      {
        line = line.Trim();
        if (line.Length == 0)
        {
          continue;
        }

        if (line.StartsWith("SRCSRV: source files ----"))
        {
          state = ReadState.SourceFiles;
          continue;
        }

        if (line.StartsWith("SRCSRV: ini ----"))
        {
          state = ReadState.Ini;
          continue;
        }

        if (line.StartsWith("SRCSRV: end ----"))
        {
          state = ReadState.None;
          continue;
        }

        if (line.StartsWith("SRCSRV: variables ----"))
        {
          state = ReadState.Variables;
          continue;
        }

        // In the None state, reached at the start or after an end marker, a line falls through
        // every case and is discarded.
        switch (state)
        {
          case ReadState.Ini:
            ReadKeyValue(line, ini);
            break;

          case ReadState.Variables:
            ReadKeyValue(line, vars);
            break;

          case ReadState.SourceFiles:
            files.Add(line);
            break;
        }
      }

      return new SrcSrvInfo(ini, vars, files.ToArray());
    }

    private enum ReadState
    {
      None,
      Ini,
      Variables,
      SourceFiles
    }
  }
}
