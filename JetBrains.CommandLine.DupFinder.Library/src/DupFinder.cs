using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library
{
  /// <summary>
  /// Finds duplicated code in C# files. The candidates are the blocks of each file ({ } pairs, with and without the
  /// member or statement head before them), compared by their normalized tokens (see CodeFile and HashingSettings). A
  /// block found two or more times whose cost is at least DiscardCost is a duplicate, unless every place of it lies
  /// inside the places of a costlier duplicate (a duplicated method is reported as the method, not also as its body
  /// and inner blocks).
  /// </summary>
  [ShellComponent]
  public class DupFinder
  {
    [NotNull]
    public DupFinderResult FindDuplicates([NotNull] CodeDupSettings settings, [NotNull] IEnumerable<FileSystemPath> files)
    {
      if (settings == null)
        throw new ArgumentNullException("settings");
      if (files == null)
        throw new ArgumentNullException("files");

      var codeFiles = new List<CodeFile>();
      foreach (var path in files)
      {
        var text = File.ReadAllText(path.FullPath);
        string leadingComments;
        var tokens = CSharpLexer.Tokenize(text, settings.SkipRegionMessageSubstring, out leadingComments);
        if (settings.SkipByBeginningCommentSubstring.Any(s => leadingComments.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0))
          continue;
        codeFiles.Add(new CodeFile(path, text, tokens, settings.Hashing));
      }

      // Equal keys are equal normalized code.
      var candidates = new Dictionary<string, List<DuplicateFragment>>();
      var costs = new Dictionary<string, int>();
      foreach (var file in codeFiles)
      {
        var ranges = new HashSet<KeyValuePair<int, int>>();
        foreach (var block in file.Blocks)
        {
          ranges.Add(new KeyValuePair<int, int>(block.Open, block.Close));
          ranges.Add(new KeyValuePair<int, int>(block.HeaderStart, block.Close));
        }
        foreach (var range in ranges)
        {
          var cost = file.Cost(range.Key, range.Value);
          if (cost < settings.DiscardCost)
            continue;
          var key = file.Key(range.Key, range.Value);
          List<DuplicateFragment> fragments;
          if (!candidates.TryGetValue(key, out fragments))
          {
            candidates[key] = fragments = new List<DuplicateFragment>();
            costs[key] = cost;
          }
          fragments.Add(Fragment(file, range.Key, range.Value));
        }
      }

      var duplicates = new List<Duplicate>();
      foreach (var candidate in candidates.Where(pair => pair.Value.Count > 1).OrderByDescending(pair => costs[pair.Key]))
      {
        var covered = candidate.Value.All(fragment => duplicates.Any(duplicate => duplicate.Fragments.Any(place => place.Contains(fragment))));
        if (covered)
          continue;
        var fragments = candidate.Value.OrderBy(f => f.File.FullPath, StringComparer.Ordinal).ThenBy(f => f.StartOffset).ToList();
        duplicates.Add(new Duplicate(costs[candidate.Key], fragments));
      }

      var codebaseCost = codeFiles.Sum(file => file.Cost(0, file.Tokens.Count - 1));
      return new DupFinderResult(codeFiles.Select(file => file.Path).ToList(), codebaseCost, duplicates);
    }

    private static DuplicateFragment Fragment(CodeFile file, int first, int last)
    {
      var start = file.Tokens[first];
      var end = file.Tokens[last];
      return new DuplicateFragment(file.Path, start.Start, end.End, start.Line, end.EndLine, file.Text.Substring(start.Start, end.End - start.Start));
    }
  }
}
