/*
 * Runs the stack-trace samples through the parser instead of only the lexer. It inherits every
 * test method from the lexer fixture. Its DoTestFile override lexes the normalized UTF-8 file,
 * parses it, dumps the root node tree to a ".parser.tmp" file and passes the ".parser" name to
 * Check.
 */
namespace JetBrains.Util
{
  using System;
  using System.IO;
  using System.Text;
  using NUnit.Framework;
  using JetBrains.Text;
  using JetBrains.Util.StackTraceParser;
  using JetBrains.Application.Test;
  
  [TestFixture, Category(TestCategories.StackTraces)]
  public class TestStackTraceParser : TestStackTraceLexer
  {
    protected override string RelativeTestDataPath
    {
      get { return @"StackTrace"; }
    }

    protected override void DoTestFile(string fileName)
    {
      string filePath = GetTestDataFilePath(fileName);
      using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
      {
        StackTraceLexer stackTraceLexer = new StackTraceLexer(new StringBuffer(StackTraceLexer.Normalize(reader.ReadToEnd())));

        StackTraceParser.StackTraceParser stackTraceParser = new StackTraceParser.StackTraceParser(stackTraceLexer);
        // Parse must run before RootNode is read for the dump below.
        stackTraceParser.Parse();

        string dumpedFileName = GetTestDataFilePath(fileName + ".parser.tmp");
        using (StreamWriter streamWriter = new StreamWriter(dumpedFileName, false, Encoding.UTF8))
        {
          stackTraceParser.RootNode.Dump(streamWriter);
        }
      }

      this.Check(fileName + ".parser", "Mismatch:");
    }
  }
}
