/*
 * Turns an exception and everything reachable from it into two texts: a one-line summary message
 * and a full dump of name/value lines. CollectExDatas starts with the root and gives each
 * exception an ExData. RenderSingleExceptionObject walks each one's serialized members, and every
 * exception found among them is appended to the same shared list, which the loop then reaches in
 * turn. Inner exceptions show up in a parent's lines only as reference strings that carry the
 * child's Guid. The two sort routines use these references to order the messages root-first and
 * the bodies innermost-first. Rendered results are cached in the exception's Data dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Interop.WinApi;

namespace JetBrains.Util
{
  public static class ExceptionRenderer
  {
    /// <summary>
    /// One rendered name/value pair; names are dot-joined member paths such as "Data.Key" or
    /// "InnerException".
    /// </summary>
    public class Line
    {
      public string Name;
      public string Value;

      public Line(string name, string value)
      {
        Name = name;
        Value = value;
      }

      public static Line Of(string name, string value)
      {
        return new Line(name, value);
      }
    }


    /// <summary>
    /// Per-exception rendering state: the collected lines plus every path by which the exception
    /// was reached. All ExData objects for one render share one list, which is used to find
    /// duplicates.
    /// </summary>
    public class ExData
    {
      /// <summary>
      /// Encodes a link to another ExData inside a Line value as marker text followed by the
      /// target's Guid, so Lines can stay plain strings until printing resolves the link.
      /// </summary>
      public static class InnerExceptionReference
      {
        /// <summary>
        /// Fixed prefix in braced upper-case form; GetReferencedGuid relies on its exact length to
        /// cut it off before parsing the trailing Guid.
        /// </summary>
        private static readonly string myGuidException = new Guid("{1DA2BA2B-3DB1-4D8B-B211-E13EB4CECF1E}").ToString("B").ToUpperInvariant();

        public static bool IsReference([NotNull] Line line)
        {
          if (line == null)
            throw new ArgumentNullException("line");

          return line.Value.StartsWith(myGuidException);
        }

        public static Guid GetReferencedGuid([NotNull] Line line)
        {
          if (line == null) throw new ArgumentNullException("line");
          if (!IsReference(line))
          {
            var ex = new InvalidOperationException("The line value is not a reference to an inner exception.");
            throw ex;
          }
          // Whatever follows the marker must parse as a Guid, otherwise the Guid constructor
          // throws FormatException.
          return new Guid(line.Value.Substring(myGuidException.Length));
        }

        public static string MakeReference(Guid guidTarget)
        {
          return myGuidException + guidTarget.ToString("B").ToUpperInvariant();
        }

        public static string MakeReference([NotNull] ExData target)
        {
          if (target == null)
            throw new ArgumentNullException("target");

          return MakeReference(target.Guid);
        }
      }

      /// <summary>
      /// The list shared by every ExData of one render; AddInnerException searches and appends to
      /// it.
      /// </summary>
      [NotNull] private readonly List<ExData> myParentStorage;
      [NotNull] public readonly Exception Exception;
      [NotNull] public readonly List<Line> Lines = new List<Line>();
      [NotNull] public readonly List<string> Paths = new List<string>(1);
      /// <summary>
      /// Identity used by reference lines; it is random per ExData, so references only resolve
      /// within the render that created them.
      /// </summary>
      public readonly Guid Guid = Guid.NewGuid();

      /// <summary>
      /// At least one path is required, because PrintExDatas reads Paths[0] and Paths.First().
      /// </summary>
      public ExData([NotNull] List<ExData> parentstorage, [NotNull] Exception ex, [NotNull] params string[] path)
      {
        if (ex == null) throw new ArgumentNullException("ex");
        if (path == null || path.Length == 0) throw new ArgumentNullException("path");
        if (parentstorage == null) throw new ArgumentNullException("parentstorage");

        myParentStorage = parentstorage;
        Exception = ex;
        path.ForEach(AddPath);
      }

      /// <summary>
      /// Looks up exIn by reference identity in the shared list. If it is new, a new ExData is
      /// created whose paths are this node's paths extended by relprefix, e.g. "Root" with
      /// "InnerException" gives "Root.InnerException". It is appended to the list, so
      /// CollectExDatas renders it later. If exIn is already known, only those extra paths are
      /// added to it. Either way this node gets a reference line, which means an exception met
      /// twice is rendered once and cycles end.
      /// </summary>
      public void AddInnerException(string relprefix, Exception exIn)
      {
        var i = 0;
        for (; i < myParentStorage.Count && !ReferenceEquals(myParentStorage[i].Exception, exIn); i++)
        {}

        ExData exdataInner;

        if (i == myParentStorage.Count)
        {
          myParentStorage.Add(
            exdataInner = new ExData(
              myParentStorage,
              exIn,
              Paths.Select(path => CombinePrefix(path, relprefix)).ToArray()
              )
            );
        }
        else
        {
          exdataInner = myParentStorage[i];
          Paths.ForEach(path => exdataInner.AddPath(CombinePrefix(path, relprefix)));
        }

        AddLine(relprefix, InnerExceptionReference.MakeReference(exdataInner));
      }

      /// <summary>
      /// Empty names or values are rejected by throwing. Inside RenderObject that exception is
      /// caught and dropped, so the line is simply lost; elsewhere it reaches the catch in
      /// CollectExDatas.
      /// </summary>
      public void AddLine([NotNull] string name, [NotNull] string value)
      {
        if (StringUtil.IsEmpty(name)) throw new ArgumentNullException("name");
        if (StringUtil.IsEmpty(value)) throw new ArgumentNullException("value");

        Lines.Add(Line.Of(name, value));
      }

      public void AddPath([NotNull] string path)
      {
        if (StringUtil.IsEmpty(path)) throw new ArgumentNullException("path");

        Paths.Add(path);
      }

      /// <summary>
      /// Inserts path lines at the top. A single path becomes "ExceptionPath". Several paths become
      /// "ExceptionPath.1", "ExceptionPath.2" and so on, numbered through
      /// StringUtil.ToStringWithLeading against the path count, in the order the paths were added.
      /// </summary>
      public void AddPathLines()
      {
        var namebase = "ExceptionPath";
        if (Paths.Count == 1)
          Lines.Insert(0, Line.Of(namebase, Paths.Single()));
        else
          Lines.InsertRange(0, Paths.Select((path, index) => Line.Of(CombinePrefix(namebase, StringUtil.ToStringWithLeading(index + 1, Paths.Count, CultureInfo.InvariantCulture)), path)));
      }

      public void DeleteLineExact([NotNull] params string[] names)
      {
        if (names == null)
          throw new ArgumentNullException("names");

        ICollection<string> names_ = names;

        // The i-- after RemoveAt makes the loop check again the element that moved into slot i, so
        // adjacent matches are not skipped.
        for (var i = 0; i < Lines.Count; i++)
          if (names_.Contains(Lines[i].Name))
            Lines.RemoveAt(i--);
      }

      public void DeleteLineSubstring([NotNull] string substring)
      {
        if (substring == null)
          throw new ArgumentNullException("substring");

        // Matches against the line name only, ignoring case.
        for (var i = 0; i < Lines.Count; i++)
          if (Lines[i].Name.IndexOf(substring, StringComparison.OrdinalIgnoreCase) >= 0)
            Lines.RemoveAt(i--);
      }

      /// <summary>
      /// Moves only the first line with exactly this name to the end; nothing happens if there is
      /// none.
      /// </summary>
      public void DemoteLine(string name)
      {
        WithLineByName(name, (occurence, index) =>
          {
            Lines.RemoveAt(index);
            Lines.Add(occurence);
          });
      }

      /// <summary>
      /// Equality follows the wrapped Exception, matching GetHashCode, so JetHashSet and
      /// dictionaries keyed by ExData treat two wrappers of one exception as one.
      /// </summary>
      public bool Equals(ExData other)
      {
        if (ReferenceEquals(null, other))
          return false;

        if (ReferenceEquals(this, other))
          return true;

        return Equals(other.Exception, Exception);
      }

      /// <summary>
      /// Moves the first line with exactly this name to index 0; nothing happens if absent.
      /// </summary>
      public void PromoteLine(string name)
      {
        WithLineByName(name, (occurence, index) =>
          {
            Lines.RemoveAt(index);
            Lines.Insert(0, occurence);
          });
      }

      /// <summary>
      /// Runs F on the first line whose name matches exactly, using ordinal string equality, and
      /// reports whether one was found.
      /// </summary>
      private bool WithLineByName(string name, Action<Line, int> F)
      {
        int i = 0;
        for (; i < Lines.Count && Lines[i].Name != name; i++)
        {}

        if (i == Lines.Count)
          return false;

        F(Lines[i], i);
        return true;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj))
          return false;

        if (ReferenceEquals(this, obj))
          return true;

        // Exact type check, so subclasses of ExData never compare equal to an ExData.
        if (obj.GetType() != typeof(ExData))
          return false;

        return Equals((ExData) obj);
      }

      public override int GetHashCode()
      {
        return Exception.GetHashCode();
      }
    }


    /// <summary>
    /// Exception.Data keys under which RenderException caches its two results;
    /// RenderSingleExceptionObject strips the matching "Data." lines so cached text is not dumped
    /// again.
    /// </summary>
    public static readonly string RenderedExceptionDataKey = "RenderedExceptionData";
    public static readonly string RenderedExceptionMessageKey = "RenderedExceptionMessage";
    /// <summary>
    /// Caption such as "--- EXCEPTION #2/3 [IOException]"; the null-input paths use index and total
    /// 0 with type "NULL".
    /// </summary>
    private static readonly Func<object, object, object, string> FExceptionCaptionFormat = (index, total, typename) => string.Format("--- EXCEPTION #{0}/{1} [{2}]", index, total, typename);
    public static readonly string RootExceptionPath = "Root";

    [NotNull]
    public static List<Exception> GetAllNestedExceptions(this Exception ex)
    {
      // Order follows CollectExDatas: root first, then each exception in the order it was first
      // met; duplicates appear once.
      return ex == null
        ? new List<Exception>()
        : CollectExDatas(ex).Select(exdata => exdata.Exception).ToList();
    }

    public static ExceptionText RenderException(this Exception ex)
    {
      // A null exception gets the NULL caption both as message and as data.
      if (ex == null)
        return new ExceptionText(FExceptionCaptionFormat(0, 0, "NULL"), FExceptionCaptionFormat(0, 0, "NULL"));

      // Shared between both lambdas, so CollectExDatas runs at most once per call. It does not run
      // at all when both texts are already cached in ex.Data; later calls return the cached text
      // even if the exception has changed.
      List<ExData> exdatas = null;
      return new ExceptionText(
        GetExceptionDataCached(ex, RenderedExceptionMessageKey, () => UserDataObfuscator.Obfuscate(PrintExMessage(exdatas ?? (exdatas = CollectExDatas(ex))))),
        GetExceptionDataCached(ex, RenderedExceptionDataKey, () => UserDataObfuscator.Obfuscate(PrintExDatas(exdatas ?? (exdatas = CollectExDatas(ex)))))
        );
    }

    public static string RenderOuterExceptionMessageAndData(Exception ex)
    {
      if (ex == null)
        return FExceptionCaptionFormat(0, 0, "NULL");

      // Inner exceptions are still appended to arEx by AddInnerException, but only the first entry
      // is printed.
      var arEx = new List<ExData>();
      var exdata = new ExData(arEx, ex, new[] { RootExceptionPath });
      arEx.Add(exdata);

      try
      {
        RenderSingleExceptionObject(exdata);
      }
      catch (Exception exc)
      {
        exdata.AddLine("ERROR RENDERING EXCEPTION", exc.Message);
      }

      // Only the outer exception is printed; reference lines to inner exceptions are dropped,
      // because their ExData entries are never rendered.
      exdata.Lines.RemoveAll(ExData.InnerExceptionReference.IsReference);
      // PrintExDatas gets a one-element list, so the summary message also uses only the outer
      // exception's message.
      return PrintExDatas(Enumerable.Repeat(arEx.First(), 1).ToArray());
    }

    [NotNull]
    static List<ExData> CollectExDatas([NotNull] Exception ex)
    {
      if (ex == null)
        throw new ArgumentNullException("ex");

      var arEx = new List<ExData>();
      arEx.Add(new ExData(arEx, ex, new[] { RootExceptionPath }));

      // The count is read again on every pass because rendering an entry can append its inner
      // exceptions; this makes the loop a breadth-first worklist that stops once no new exceptions
      // turn up.
      for (var i = 0; i < arEx.Count; i++)
      {
        var exdata = arEx[i];

        try
        {
          RenderSingleExceptionObject(exdata);
        }
        catch (Exception exc)
        {
          // A failure while rendering one exception is recorded as a line on it instead of
          // aborting the whole render.
          exdata.AddLine("ERROR RENDERING EXCEPTION", exc.Message);
        }
      }

      return arEx;
    }

    /// <summary>
    /// Joins with a dot unless either side is empty: ("", "Message") gives "Message" and ("Root",
    /// "InnerException") gives "Root.InnerException"; null becomes the text "NULL".
    /// </summary>
    private static string CombinePrefix(string one, string two)
    {
      one = one ?? "NULL";
      two = two ?? "NULL";

      return StringUtil.IsEmpty(one) || StringUtil.IsEmpty(two)
        ? one + two
        : one + '.' + two;
    }

    private static string GetExceptionDataCached([NotNull] Exception ex, [NotNull] string key, [NotNull, InstantHandle] Func<string> FProduce)
    {
      if (ex == null)
        throw new ArgumentNullException("ex");

      if (key == null)
        throw new ArgumentNullException("key");

      if (FProduce == null)
        throw new ArgumentNullException("FProduce");

      string result;
      // A non-string value stored under the key counts as a miss and is overwritten.
      if (ex.Data.Contains(key) && (result = ex.Data[key] as string) != null)
        return result;

      result = FProduce();
      ex.Data[key] = result;

      return result;
    }

    [NotNull]
    static string PrintExDatas([NotNull] IList<ExData> arExceptionsUnsorted)
    {
      if (arExceptionsUnsorted == null)
        throw new ArgumentNullException("arExceptionsUnsorted");

      // Output layout: the summary message, a blank line, then one captioned block per exception
      // in body order.
      var sb = new StringBuilder();
      sb.AppendLine(PrintExMessage(arExceptionsUnsorted));
      sb.AppendLine();

      var exceptions = SortExceptionsForBodyPrinting(arExceptionsUnsorted);

      // Built from the sorted list, so only exceptions reachable from the first entry can be
      // resolved or printed.
      var mapIdToExData = exceptions.ToDictionary(exd => exd.Guid, JetFunc<ExData>.Identity);
      var mapExDataToIndex = exceptions.Select((data, index) => new { data, index }).ToDictionary(tuple => tuple.data, tuple => tuple.index);

      // The total count, formatted with the same width as every index so captions line up.
      var index_width = StringUtil.ToStringWithLeading(exceptions.Count, exceptions.Count, CultureInfo.InvariantCulture);
      Func<ExData, string> FExDataToIndexString = exd => StringUtil.ToStringWithLeading(mapExDataToIndex[exd] + 1, exceptions.Count, CultureInfo.InvariantCulture);

      Func<Line, Line> FResolveExceptionDataReference = line =>
      {
        if (ExData.InnerExceptionReference.IsReference(line))
        {
          var exdIn = mapIdToExData[ExData.InnerExceptionReference.GetReferencedGuid(line)];
          // A reference is shown as the target's display index and its first path, e.g. "Exception
          // #2 at Root.InnerException".
          return Line.Of(line.Name, string.Format("Exception #{0} at {1}", FExDataToIndexString(exdIn), exdIn.Paths.First()));
        }

        return line;
      };

      // The separator is chosen by comparing the dot count of each block's first path with the
      // previous one. Post-order makes depth mostly fall: "Root.InnerException" (1) followed by
      // "Root" (0) prints "Outer", equal counts print "Sibling", and a rise prints one of the two
      // "Next" banners.
      var countPathDotsPrevious = int.MaxValue;
      foreach (var exd in exceptions)
      {
        var countPathDotsCurrent = exd.Paths[0].Count(c => c == '.');
        if (countPathDotsPrevious != int.MaxValue)
        {
          if (countPathDotsCurrent < countPathDotsPrevious)
          {
            // we moved to the ALREADY RENDERED outer exception
            sb.AppendLine();
            sb.AppendLine("--- Outer ---");
            sb.AppendLine();
          }
          else if (countPathDotsCurrent == countPathDotsPrevious)
          {
            // we moved to a sibling inner exception
            sb.AppendLine();
            sb.AppendLine("--- Sibling ---");
            sb.AppendLine();
          }
          else
          {
            if (countPathDotsPrevious == 0)
            {
              // we moved to the next outer exception
              sb.AppendLine();
              sb.AppendLine("--------------------------------");
              sb.AppendLine("---==========================---");
              sb.AppendLine("--- Next Top-Level Exception ---");
              sb.AppendLine();
            }
            else
            {
              // we moved to the branch on the upper level
              sb.AppendLine();
              sb.AppendLine("-------------------");
              sb.AppendLine("--- Next Branch ---");
              sb.AppendLine();
            }
          }
        }

        countPathDotsPrevious = countPathDotsCurrent;

        sb.AppendLine(FExceptionCaptionFormat(FExDataToIndexString(exd), index_width, exd.Exception.GetType().Name));

        // Always empty here; it only prefixes value lines.
        var nesting = "";

        foreach (var line in exd.Lines.Select(FResolveExceptionDataReference))
        {
          sb.Append(nesting);
          sb.Append(line.Name.QuoteIfNeeded());
          sb.Append(" = ");

          var value = line.Value;
          // Single-line values are quoted only if needed; multi-line values are wrapped in curly
          // quotes, with each line indented two spaces and carriage returns removed.
          if (!value.Contains('\n'))
            sb.Append(value.QuoteIfNeeded());
          else
          {
            sb.Append("“");
            sb.AppendLine();

            foreach (var rawLine in value.Split('\n'))
            {
              sb.Append(nesting);
              sb.Append("  ");
              sb.Append(rawLine.Replace("\r", ""));
              sb.AppendLine();
            }

            sb.Append(nesting);
            sb.Append("”");
          }

          sb.AppendLine();
        }
      }

      return sb.ToString();
    }

    [NotNull]
    static IList<ExData> SortExceptionsForBodyPrinting([NotNull] ICollection<ExData> exceptions)
    {
      if (exceptions == null)
        throw new ArgumentNullException("exceptions");

      var mapIdToExData = exceptions.ToDictionary(exd => exd.Guid, JetFunc<ExData>.Identity);
      var sorted = new List<ExData>();
      var hashUsed = new JetHashSet<ExData>();

      Action<ExData> FTraverse = null;
      FTraverse = exdNode =>
        {
          if (hashUsed.Contains(exdNode))
            return;

          // Post-order: inner exceptions are added before their parent, so the body lists the
          // innermost first and the root last. A node is marked used before its children, so a
          // cycle of references stops at a node already seen.
          hashUsed.Add(exdNode);
          exdNode.Lines
            .Where(ExData.InnerExceptionReference.IsReference)
            .Select(line => mapIdToExData[ExData.InnerExceptionReference.GetReferencedGuid(line)])
            .ForEach(FTraverse);

          sorted.Add(exdNode);
        };

      // Traversal starts from the first entry, which is the root in every list CollectExDatas
      // builds.
      FTraverse(exceptions.First());

      return sorted;
    }

    [NotNull]
    static IList<ExData> SortExceptionsForMessagePrinting([NotNull] IEnumerable<ExData> exceptions)
    {
      if (exceptions == null)
        throw new ArgumentNullException("exceptions");

      var mapIdToExData = exceptions.ToDictionary(exd => exd.Guid, JetFunc<ExData>.Identity);
      var sorted = new List<ExData>();
      var hashUsed = new JetHashSet<ExData>();

      Action<ExData> FTraverse = null;
      // Pre-order, unlike the body sort: each parent comes before its inner exceptions, so the
      // summary reads from the outermost message inward.
      FTraverse = exdNode =>
        {
          if (hashUsed.Contains(exdNode))
            return;

          hashUsed.Add(exdNode);
          sorted.Add(exdNode);

          exdNode.Lines
            .Where(ExData.InnerExceptionReference.IsReference)
            .Select(line => mapIdToExData[ExData.InnerExceptionReference.GetReferencedGuid(line)])
            .ForEach(FTraverse);
        };

      FTraverse(exceptions.First());

      return sorted;
    }

    [NotNull]
    static string PrintExMessage([NotNull] IEnumerable<ExData> arExceptionsUnsorted)
    {
      if (arExceptionsUnsorted == null)
        throw new ArgumentNullException("arExceptionsUnsorted");

      var arEx = SortExceptionsForMessagePrinting(arExceptionsUnsorted);
      // Flattens a message to one line: line breaks become spaces, whitespace runs collapse to one
      // space, and the ends are trimmed.
      Func<string, string> FImproveMessage = s =>
        {
          s = s.Replace('\r', ' ').Replace('\n', ' ');
          s = Regex.Replace(s, @"\s+", " ");
          s = s.Trim();
          return s;
        };

      var lines = arEx.Select(exdata => exdata.Exception.Message).ToList();
      var message = FImproveMessage(lines.First());
      for (var i = 1; i < lines.Count; i++)
      {
        var improved = FImproveMessage(lines[i]);
        // A message already contained in the summary is skipped; for example, with "Save failed:
        // disk full" followed by "disk full", the second adds nothing.
        if (!message.Contains(improved))
          message = message + " " + improved;
      }

      return message;
    }

    private static void RenderNameValue([NotNull] ExData exCurr, [NotNull] string prefix, [NotNull] string name, [NotNull] object value)
    {
      // Exception values are never expanded inline. With a name they become inner-exception
      // references; without one there is no path to attach them to, so an error line is written.
      var exIn = value as Exception;
      if (exIn != null)
      {
        if (StringUtil.IsEmpty(name))
          exCurr.AddLine(prefix, string.Format("ERROR: Failed to expand the exception object of type {0}.", exIn.GetType().QuoteIfNeeded()));
        else
          exCurr.AddInnerException(CombinePrefix(prefix, name), exIn);

        return;
      }

      // An empty name means RenderObject found a leaf value, which is written under the
      // accumulated prefix. Otherwise the value is expanded again with the name added to the
      // prefix.
      if (StringUtil.IsEmpty(name))
        RenderNameValueCore(exCurr, prefix, value);
      else
        RenderObject(value, (s, o) => RenderNameValue(exCurr, CombinePrefix(prefix, name), s, o));
    }

    private static void RenderNameValueCore(ExData exCurr, string prefix, object value)
    {
      // Applies to any prefix ending in "hresult", in any letter case.
      if (prefix.EndsWith("hresult", StringComparison.InvariantCultureIgnoreCase))
      {
        uint? hresult = null;
        uint parsed;
        // An int is reinterpreted bit for bit, so negative codes become their unsigned form.
        // Strings are parsed as decimal only.
        if (value is int)
          hresult = (uint) (int) value;

        if (value is uint)
          hresult = (uint) value;
        else if (value is string && uint.TryParse((string) value, out parsed))
          hresult = parsed;

        if (hresult.HasValue)
          Logger.CatchSilent(() => value = CollectionUtil.AggregateString(new[] { typeof(HResults), typeof(WinError) }.SelectMany(type => EnumEx.GetNamesOfValue(type, hresult.Value)).Concat(hresult.Value.ToString("X8")).Distinct(), "="));
      }

      exCurr.AddLine(prefix, value.ToString());
    }

    private static void RenderObject([CanBeNull] object obj, Action<string, object> FRenderNameValue)
    {
      // Null and empty strings produce no line at all.
      if (obj == null || obj as string == "")
        return;

      // IDictionary is tested before ICollection because dictionaries usually implement both;
      // entries are named by their key's string form.
      var dictionary = obj as IDictionary;
      if (dictionary != null)
      {
        foreach (DictionaryEntry entry in dictionary)
        {
          // Entries whose key or value is a default value or an empty string are skipped.
          if (TypeEx.IsDefaultValueOrEmptyString(entry.Key) || TypeEx.IsDefaultValueOrEmptyString(entry.Value))
            continue;

          try
          {
            FRenderNameValue(entry.Key.ToString(), entry.Value);
          }
          catch (Exception ex)
          {
            Logger.DropException(ex);
          }
        }

        return;
      }

      var collection = obj as ICollection;
      if (collection != null)
      {
        var index = 0;
        var indexMax = collection.Count - 1;
        foreach (var vobj in collection)
        {
          try
          {
            // Elements are named "#" plus an index formatted against Count - 1.
            FRenderNameValue('#' + StringUtil.ToStringWithLeading(index, indexMax, CultureInfo.InvariantCulture), vobj);
          }
          catch (Exception ex)
          {
            Logger.DropException(ex);
          }

          index++;
        }

        return;
      }

      // Exceptions arrive here, so their members appear under the field names that GetObjectData
      // writes, such as Message, InnerException and StackTraceString.
      var ser = obj as ISerializable;
      if (ser != null)
      {
        var info = new SerializationInfo(obj.GetType(), new FormatterConverter());
        ser.GetObjectData(info, new StreamingContext(StreamingContextStates.Persistence));
        foreach (var entry in info)
        {
          if (TypeEx.IsDefaultValueOrEmptyString(entry.Value))
            continue;

          try
          {
            // An unnamed entry gets a generated name, because an empty name would make
            // RenderNameValue treat the value as a leaf.
            var name = StringUtil.IsEmpty(entry.Name) ? StringUtil.GenerateRandomName() : entry.Name;
            FRenderNameValue(name, entry.Value);
          }
          catch (Exception ex)
          {
            Logger.DropException(ex);
          }
        }

        return;
      }

      // Anything that is not a dictionary, collection or serializable object is a leaf and is
      // passed on with an empty name.
      FRenderNameValue("", obj);
    }

    private static void RenderSingleExceptionObject(ExData exd)
    {
      RenderObject(exd.Exception, (name, value) => RenderNameValue(exd, "", name, value));

      // Removes serialization fields that carry no diagnostic value, along with the two cache
      // entries.
      exd.DeleteLineExact("ExceptionMethod");
      exd.DeleteLineExact("RemoteStackIndex");
      exd.DeleteLineSubstring("WatsonBuckets");
      exd.DeleteLineExact("Data." + RenderedExceptionDataKey);
      exd.DeleteLineExact("Data." + RenderedExceptionMessageKey);

      // Must run before PromoteLine so that Message is then moved above the path lines; the stack
      // trace goes last.
      exd.AddPathLines();

      exd.PromoteLine("Message");
      exd.DemoteLine("StackTraceString");
    }
  }
}
