/*
 * Runs the stack-trace lexer over sample files and records its token stream. DoTestFile reads a
 * test data file as UTF-8, normalizes it and lexes it. It writes one line per token to a
 * ".lexer.tmp" file, then passes the ".lexer" name and a "Mismatch:" message to the base class's
 * Check. Each test method only names its input file. The parser fixture derives from this class
 * and overrides DoTestFile, so NUnit runs the same inputs through the parser as well.
 */
using System;
using System.IO;
using System.Text;
using NUnit.Framework;
using JetBrains.Text;
using JetBrains.Util.StackTraceParser;
using JetBrains.Application.Test;

namespace JetBrains.Util
{
  [TestFixture]
  [Category(TestCategories.StackTraces)]
  public class TestStackTraceLexer : BaseTestNoShell
  {
    protected override string RelativeTestDataPath
    {
      // Names the subfolder that GetTestDataFilePath resolves sample and output files under.
      get { return @"StackTrace"; }
    }


    protected virtual void DoTestFile(string fileName)
    {
      // Despite its name, the variable holds a path; StreamReader opens the file at that path.
      string fileContents = GetTestDataFilePath(fileName);
      using (StreamReader reader = new StreamReader(fileContents, Encoding.UTF8))
      {
        // Normalize runs on the whole text before lexing, so token offsets are positions in the
        // normalized text, not in the file.
        StackTraceLexer stackTraceLexer = new StackTraceLexer(new StringBuffer(StackTraceLexer.Normalize(reader.ReadToEnd())));
        string dumpedFileName = GetTestDataFilePath(fileName + ".lexer.tmp");
        // Append is false, so each run overwrites the previous dump.
        using (StreamWriter streamWriter = new StreamWriter(dumpedFileName, false, Encoding.UTF8))
        {
          // Start must run before the first token is read. The do-while writes the current token
          // before each Advance and stops when Advance returns false.
          stackTraceLexer.Start();
          do
          {
            // Each line holds the token type name, its start and end offsets and its text in
            // quotes.
            streamWriter.WriteLine("{0}: [{1}, {2}] '{3}'", stackTraceLexer.TokenType.Name, stackTraceLexer.TokenStart, stackTraceLexer.TokenEnd, stackTraceLexer.TokenText);
          } while (stackTraceLexer.Advance());
        }
      }

      // Runs after the writer and reader are disposed, so the dump is fully flushed before Check
      // is called.
      Check(fileName + ".lexer", "Mismatch:");
    }

    // Tests

    [Test]
    public void legacy_1()
    {
      DoTestFile("legacy_1.txt");
    }

    [Test]
    public void legacy_german()
    {
      DoTestFile("legacy_german.txt");
    }

    [Test]
    public void legacy_italian()
    {
      DoTestFile("legacy_italian.txt");
    }

    [Test]
    public void legacy_lineBreaks()
    {
      DoTestFile("legacy_lineBreaks.txt");
    }

    [Test]
    public void legacy_overflow()
    {
      DoTestFile("legacy_overflow.txt");
    }

    [Test]
    public void legacy_wrap()
    {
      DoTestFile("legacy_wrap.txt");
    }

    [Test]
    public void test_01()
    {
      DoTestFile("test_01.txt");
    }

    [Test]
    public void test_02()
    {
      DoTestFile("test_02.txt");
    }

    [Test]
    public void test_03()
    {
      DoTestFile("test_03.txt");
    }

    [Test]
    public void test_04()
    {
      DoTestFile("test_04.txt");
    }

    [Test]
    public void test_05()
    {
      DoTestFile("test_05.txt");
    }

    [Test]
    public void test_asp()
    {
      DoTestFile("test_asp.txt");
    }

    /// <summary>
    /// Ignored tests are skipped by NUnit but keep their input file name ready.
    /// </summary>
    [Ignore("Not Ready")]
    [Test]
    public void test_file_without_path()
    {
      DoTestFile("test_file_without_path.txt");
    }

    [Test]
    public void test_france()
    {
      DoTestFile("test_france.txt");
    }

    [Test]
    public void test_generic_anonymous()
    {
      DoTestFile("test_generic_anonymous.txt");
    }

    [Test]
    public void test_generic_method()
    {
      DoTestFile("test_generic_method.txt");
    }

    [Test]
    public void test_ie()
    {
      DoTestFile("test_ie.txt");
    }

    [Test]
    [Ignore("Not Ready")]
    public void test_native_string()
    {
      DoTestFile("test_native_string.txt");
    }

    [Test]
    public void test_normalize()
    {
      DoTestFile("test_normalize.txt");
    }

    [Test]
    public void test_normalize2()
    {
      DoTestFile("test_normalize2.txt");
    }

    [Test]
    public void test_pointer()
    {
      // The method and file names differ: this test reads "test_pointers.txt".
      DoTestFile("test_pointers.txt");
    }

    [Test]
    public void test_polish()
    {
      DoTestFile("test_polish.txt");
    }

    [Test]
    public void test_ref()
    {
      DoTestFile("test_ref.txt");
    }

    [Test]
    public void test_russian()
    {
      DoTestFile("test_russian.txt");
    }

    [Test]
    public void test_vs_trace()
    {
      DoTestFile("test_vs_trace.txt");
    }

    [Test]
    public void test_vs_trace2()
    {
      DoTestFile("test_vs_trace2.txt");
    }

    [Test]
    public void test_wrongpath()
    {
      DoTestFile("test_wrongpath.txt");
    }
  }
}
