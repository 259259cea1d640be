/*
 * Checks that the lightweight assembly name reader agrees with a full metadata provider for each
 * .exe and .dll directly inside a test-data folder. For every file it reads the assembly name and
 * MVID through AssemblyNameReader and again through a disposable metadata access, and asserts that
 * the two sources are equal. The file name, assembly name and MVID of each file are also appended
 * to a text buffer. That buffer is then compared as a whole with the stored expected result for
 * the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Application.Test;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using NUnit.Framework;

namespace JetBrains.Metadata
{
    [TestFixture]
    public class AssemblyNameReaderTest : BaseTestNoShell
    {
        /// <summary>
        /// Extensions are matched without the dot and ignoring case, so "DLL" and "dll" both
        /// qualify.
        /// </summary>
        private static readonly HashSet<string> ourInterestingExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "exe",
                    "dll"
                };

        private void DoTest(string testName, FileSystemPath pathToDlls)
        {
            var builder = new StringBuilder();

            var files = FileSystemPathEx.GetChildFiles(pathToDlls)
                .Where(x => ourInterestingExtensions.Contains(x.ExtensionNoDot));

            foreach (var file in files)
            {
                AssemblyNameInfo name = AssemblyNameReader.GetAssemblyName(file);
                AssemblyNameReader.AssemblyInfo info = AssemblyNameReader.GetAssemblyInfo(file);

                Assert.IsNotNull(info);
                Assert.IsNotNull(name);

                builder.AppendLine(file.Name);
                builder.AppendLine("  " + name);
                builder.AppendLine("  " + info.Mvid);

                // The using block disposes the access after each file's cross-check, before the
                // next file is opened.
                using (var access = MetadataProviderEx.GetFromFileDisposable(Access.MetadataProviderFactory.DefaultProvider, file))
                {
                    Assert.IsNotNull(access.MetadataAccess);
                    var assemblyName = access.MetadataAccess.GetAssemblyInfo().GetAssemblyName();

                    Assert.AreEqual(assemblyName, name);
                    Assert.AreEqual(assemblyName, info.AssemblyName);
                    Assert.AreEqual(access.MetadataAccess.Mvid, info.Mvid);
                }
            }

            // The accumulated text for all files is compared with the stored expected output under
            // testName, so adding or removing a data file changes the expected result.
            Check(testName, builder.ToString(), "Content differs");
        }

        protected override string RelativeTestDataPath => @"metadata/AssemblyNameReader";

        [Test]
        public void Bunch()
        {
            DoTest("bunch", TestDataPath2.Combine("../bunch"));
        }


        [Test]
        public void Standard()
        {
            // Both paths are resolved relative to TestDataPath2, which comes from
            // RelativeTestDataPath.
            DoTest("standard", TestDataPath2.Combine("../../../assemblies/standard"));
        }
    }
}
