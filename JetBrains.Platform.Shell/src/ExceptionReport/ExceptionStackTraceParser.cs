/*
 * Parses exception report text into an ExceptionStackTrace, using ExceptionStackTraceCache so that
 * frames become shared objects with stable ids. Parse picks between two layouts. If the text
 * contains the "--- EXCEPTION #" marker, each "StackTraceString = " section is parsed separately
 * and the messages are read from the header blocks. Otherwise the whole text goes through
 * StackTraceParser at once and the messages are found by regex. Both paths set Frames and
 * FrameIds. The one-argument Parse overload bypasses the cache and builds stand-alone frames whose
 * Id equals their position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.StackTraceParser;

namespace JetBrains.Application.ExceptionReport
{
  public static class ExceptionStackTraceParser
  {
    /// <summary>
    /// Used only when exception classes are requested.
    /// </summary>
    private static readonly Regex ourExceptionClassesRegex = new Regex(
      @"(\w+\x2E)+\w+\x3A\s",
      RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);

    private static readonly Regex ourExceptionMessagesRegex = new Regex(
      @"(\w+\x2E)+\w+\x3A\s(?<Message>.+)",
      RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);

    /// <summary>
    /// This regex and the two after it are combined to flag a frame as anonymous: either both the
    /// type and the method name match, or the method name alone matches the constructor pattern.
    /// </summary>
    private static readonly Regex ourAnonymousFQTNRegex = new Regex(
      @"\x3C\x3Ec\x5F\x5FDisplayClass\w+",
      RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

    private static readonly Regex ourAnonymousMethodNameRegex = new Regex(
      @"\x3C\w+\x3E\w\x5F\x5F\w+",
      RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

    private static readonly Regex ourAnonymousConstructorRegex = new Regex(
      @"\x3C\x2Ecctor\x3E\w\x5F\x5F\w+",
      RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

    /// <summary>
    /// A header line matching this pattern opens a message block in the new layout.
    /// </summary>
    private static readonly Regex ourNewExceptionStartRegex = new Regex(
      @"\x2D\x2D\x2D\x20EXCEPTION\x20\x23\d+\x2F\d+\x20\x5B\w+\x5D",
      RegexOptions.Compiled);

    private const string NEW_EXCEPTION_START = "--- EXCEPTION #";

    public static ExceptionStackTrace Parse(string text, bool needExceptionClasses, bool needExceptionMessages, ExceptionStackTraceCache exceptionStackTraceCache)
    {
      if (text == null)
        throw new ArgumentNullException("text");

      var stackTrace = new ExceptionStackTrace();

      // The presence of the marker alone selects the layout.
      bool newClrFormat = text.Contains(NEW_EXCEPTION_START);
      if (newClrFormat)
        ParseExceptionNew(text, stackTrace, needExceptionMessages, exceptionStackTraceCache);
      else
        ParseExceptionOld(text, stackTrace, exceptionStackTraceCache);

      if (needExceptionClasses)
        foreach (var c in ourExceptionClassesRegex.Match(text).Captures)
          stackTrace.ExceptionClasses.Add(c.ToString());

      if (!newClrFormat)
        if (needExceptionMessages)
        {
          Match m = ourExceptionMessagesRegex.Match(text);
          // Each message runs to the end of its line. When it contains an inner-exception arrow,
          // the part before the arrow is stored and the rest is matched again, so chained messages
          // are added outer first. Setting m to null ends the loop.
          while (m != null && m.Success && m.Groups["Message"] != null)
          {
            foreach (var message in m.Groups["Message"].Captures)
            {
              int innerEx = message.ToString().IndexOf("--->");
              if (innerEx == -1)
              {
                stackTrace.AddExceptionMessage(message.ToString());
                m = null;
              }
              else
              {
                stackTrace.AddExceptionMessage(message.ToString().Substring(0, innerEx));
                m = ourExceptionMessagesRegex.Match(message.ToString().Substring(innerEx));
              }
            }
          }
          if (stackTrace.ExceptionMessagesCount() == 0)
          {
            int newExceptionStart = text.IndexOf(NEW_EXCEPTION_START);
            if (newExceptionStart != -1)
              stackTrace.AddExceptionMessage(text.Substring(0, newExceptionStart));
          }
        }

      return stackTrace;
    }

    private static void ParseExceptionNew(string text, ExceptionStackTrace stackTrace, bool needExceptionMessages, ExceptionStackTraceCache cache)
    {
      var parts = new List<string>();
      string input = text;
      // Splits the text into stack sections. Each section starts after a "StackTraceString = "
      // label plus one further character. It ends at the next straight or curly double quote, or
      // failing that at the next label, or otherwise at the end of the text.
      int nextPart = input.IndexOf("StackTraceString = ");
      while (nextPart != -1)
      {
        nextPart++;
        input = input.Substring(nextPart + "StackTraceString = ".Length);
        string part = string.Empty;
        int endOfString = input.IndexOfAny(new[] { '”', '"' });
        if (endOfString == -1)
          endOfString = input.IndexOf("StackTraceString = ");
        if (endOfString != -1)
        {
          part = input.Substring(0, endOfString);
          input = input.Substring(endOfString);
        }
        else
        {
          part = input;
        }
        parts.Add(part);
        nextPart = input.IndexOf("StackTraceString = ");
      }

      // Frames from all sections are appended in order into one list, so nested exceptions form a
      // single sequence.
      parts.ForEach(part =>
      {
        var stackTraceParser = new StackTraceParser(new StackTraceLexer(new StringBuffer(part)), false, false);
        stackTraceParser.Parse();
        int index = 0;
        foreach (var methodNode in stackTraceParser.RootNode.Nodes.OfType<MethodNode>())
        {
          string fqtn = MakeTypeName(methodNode.Name.Qualifier);
          string method = methodNode.Name.Name;
          bool isAnonymous = (ourAnonymousFQTNRegex.IsMatch(fqtn) && ourAnonymousMethodNameRegex.IsMatch(method)) ||
                             ourAnonymousConstructorRegex.IsMatch(method);
          ExceptionStackFrame exceptionStackFrame = cache.GetStackFrame(fqtn, method, DumpParameters(methodNode.ParameterList),
                                                                        index++, isAnonymous);
          stackTrace.Frames.Add(exceptionStackFrame);
        }
      });

      // Renumbers positions across all sections. The frames are shared cache objects, so this also
      // sets Index on the cached instance, and a frame that appears twice keeps its last position.
      for (int i = 0; i < stackTrace.Frames.Count; i++)
      {
        stackTrace.Frames[i].Index = i;
      }

      stackTrace.FrameIds = stackTrace.Frames.Select(f => f.Id).ToArray();

      if (needExceptionMessages)
      {
        var sr = new StringReader(text);
        var message = new StringBuilder();
        bool isExceptionMessage = false;
        string line;
        // A header line starts collecting, and the following lines are gathered until a line
        // beginning with the label closes the block. Each non-empty block becomes one message, and
        // a new header also flushes any open block.
        while ((line = sr.ReadLine()) != null)
        {
          Match startMatch = ourNewExceptionStartRegex.Match(line);
          if (startMatch.Success)
          {
            if (message.Length > 0)
              stackTrace.AddExceptionMessage(message.ToString());
            message = new StringBuilder();
            isExceptionMessage = true;
          }
          else if (isExceptionMessage)
          {
            if (line.StartsWith("StackTraceString = "))
            {
              isExceptionMessage = false;
              if (message.Length > 0)
                stackTrace.AddExceptionMessage(message.ToString());
              message = new StringBuilder();
            }
            else
              message.AppendLine(line);
          }
        }
      }
    }

    /// <summary>
    /// Parses the whole text in one pass. Frames keep the Index they had when the cache first
    /// created them, and nothing renumbers them here.
    /// </summary>
    private static void ParseExceptionOld(string text, ExceptionStackTrace stackTrace, ExceptionStackTraceCache cache)
    {
      var stackTraceParser = new StackTraceParser(new StackTraceLexer(new StringBuffer(text)), false, false);
      stackTraceParser.Parse();
      int index = 0;
      foreach (var methodNode in stackTraceParser.RootNode.Nodes.OfType<MethodNode>())
      {
        string fqtn = MakeTypeName(methodNode.Name.Qualifier);
        string method = methodNode.Name.Name;
        bool isAnonymous = (ourAnonymousFQTNRegex.IsMatch(fqtn) && ourAnonymousMethodNameRegex.IsMatch(method)) ||
                           ourAnonymousConstructorRegex.IsMatch(method);
        ExceptionStackFrame exceptionStackFrame = cache.GetStackFrame(fqtn, method, DumpParameters(methodNode.ParameterList),
                                                                      index++, isAnonymous);
        stackTrace.Frames.Add(exceptionStackFrame);
      }
      stackTrace.FrameIds = stackTrace.Frames.Select(f => f.Id).ToArray();
    }

    [CanBeNull]
    public static ExceptionStackFrame[] Parse(string text)
    {
      try
      {
        var stackTraceParser = new StackTraceParser(new StackTraceLexer(new StringBuffer(text)), false, false);
        stackTraceParser.Parse();
        int index = 0;
        return stackTraceParser.RootNode.Nodes.OfType<MethodNode>().Select(methodNode =>
        {
          var exceptionStackFrame = new ExceptionStackFrame(index, MakeTypeName(methodNode.Name.Qualifier),
                                                            methodNode.Name.Name, string.Empty, index, false);
          index++;
          return exceptionStackFrame;
        }).ToArray();
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        return null;
      }
    }


    /// <summary>
    /// Builds a signature such as "String s, Int32 i". A parameter without a name contributes its
    /// type only, and child nodes that are not parameters are skipped.
    /// </summary>
    private static string DumpParameters(CompositeNode list)
    {
      var sb = new StringBuilder();
      for (int i = 0; i < list.Nodes.Count; i++)
      {
        var parameter = list.Nodes[i] as ParameterNode;
        if (parameter == null)
          continue;
        sb.Append(MakeTypeName(parameter.Type) + (parameter.Name == null ? string.Empty : " " + parameter.Name.Name));
        if (i < list.Nodes.Count - 1)
          sb.Append(", ");
      }

      return sb.ToString();
    }

    /// <summary>
    /// Walks the qualifier chain from the innermost name outward and reverses it. Example: c
    /// qualified by b, qualified by a, collects c . b . a, which becomes "a.b.c". A null node
    /// yields an empty string.
    /// </summary>
    private static string MakeTypeName(IdentifierNode identifierNode)
    {
      var sl = new List<string>();
      for (; identifierNode != null; identifierNode = identifierNode.Qualifier)
      {
        sl.Add(identifierNode.Name);
        if (identifierNode.Qualifier != null)
          sl.Add(".");
      }

      sl.Reverse();
      var sb = new StringBuilder();
      foreach (string s in sl)
        sb.Append(s);
      return sb.ToString();
    }
  }
}
