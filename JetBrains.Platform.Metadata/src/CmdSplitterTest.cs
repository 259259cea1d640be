/*
 * Specifies how CmdSplitter.ParseSrvSrvCmd splits a command line into the command, its arguments
 * and a redirect flag. The flag is set only when the command's output redirection targets the
 * given file. Each test supplies a command string, a target file and the expected Result, and
 * checks them through one shared helper.
 */
using JetBrains.Metadata.Utils.Pdb;
using NUnit.Framework;

namespace JetBrains.Metadata
{
    [TestFixture]
    public class CmdSplitterTest
    {
        /// <summary>
        /// Compares the three Result fields one at a time, each with its own label, so a failure
        /// names the field that differs.
        /// </summary>
        public void AssertResult(string cmd, string targetFile, CmdSplitter.Result expected)
        {
            var result = CmdSplitter.ParseSrvSrvCmd(cmd, targetFile);
            Assert.IsNotNull(result);
            Assert.AreEqual(expected.Command, result.Command, "Command");
            Assert.AreEqual(expected.Arguments, result.Arguments, "Arguments");
            Assert.AreEqual(expected.RedirectOutputToTargetFile, result.RedirectOutputToTargetFile, "RedirectOutputToTargetFile");
        }

        [Test]
        public void Simple()
        {
            // There is no '>' here, so even though "filefile" appears as an ordinary argument,
            // everything after the first word stays in Arguments and no redirect is reported.
            AssertResult("cmd /c some -o filefile", "filefile", new CmdSplitter.Result
                                                                          {
                                                                              Command = "cmd",
                                                                              Arguments = "/c some -o filefile",
                                                                              RedirectOutputToTargetFile = false
                                                                          });
        }
        
        [Test]
        public void RedirectToOtherFile()
        {
            // The redirect goes to "filefile" while the target is "filefile2", so the "> filefile"
            // part is kept in Arguments and the flag stays false.
            AssertResult("cmd /c some > filefile", "filefile2" , new CmdSplitter.Result
                                                                           {
                                                                               Command = "cmd",
                                                                               Arguments = "/c some > filefile",
                                                                               RedirectOutputToTargetFile = false
                                                                           });
        }
        
        [Test]
        public void RedirectToTargetFile()
        {
            // The trailing "> filefile" names the target file, so it is stripped from Arguments
            // ("/c some" remains) and the flag becomes true.
            AssertResult("cmd /c some > filefile", "filefile", new CmdSplitter.Result
                                                                           {
                                                                               Command = "cmd",
                                                                               Arguments = "/c some",
                                                                               RedirectOutputToTargetFile = true
                                                                           });
        }
        
        [Test]
        public void RedirectToTargetFileQuoted()
        {
            // Extra spaces around '>' and quotes around the file name still count as a redirect to
            // the target, and Arguments comes back trimmed to "/c some".
            AssertResult("cmd /c some    >      \"filefile\"", "filefile", new CmdSplitter.Result
                                                                           {
                                                                               Command = "cmd",
                                                                               Arguments = "/c some",
                                                                               RedirectOutputToTargetFile = true
                                                                           });
        }
        
        [Test]
        public void RedirectToTargetFileQuoted2()
        {
            // The final >"filefile" is the one treated as the redirect; the earlier ">>>" belongs
            // to the argument text and survives as "/c >>>some".
            AssertResult("cmd /c >>>some>\"filefile\"", "filefile", new CmdSplitter.Result
                                                                           {
                                                                               Command = "cmd",
                                                                               Arguments = "/c >>>some",
                                                                               RedirectOutputToTargetFile = true
                                                                           });
        }
        
        [Test]
        public void RedirectToTargetFileQuoted3()
        {
            // A quoted target containing spaces and backslashes must match targetFile exactly for
            // the redirect to be recognised.
            AssertResult("cmd /c >>>some>\"C:\\Q and A\\filefile\"", "C:\\Q and A\\filefile", new CmdSplitter.Result
                                                                           {
                                                                               Command = "cmd",
                                                                               Arguments = "/c >>>some",
                                                                               RedirectOutputToTargetFile = true
                                                                           });
        }
    }
}
