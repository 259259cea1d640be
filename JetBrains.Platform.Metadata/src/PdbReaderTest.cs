/*
 * Golden-file tests that parse a .pdb through PdbReader.ReadPdb with PdbParseLevel.None, assert a
 * result, and compare the parsed object's own text dump with an expectation.
 */
using System.Text;
using JetBrains.Application.Test;
using JetBrains.Metadata.Utils.Pdb;
using JetBrains.Util;
using NUnit.Framework;

namespace JetBrains.Metadata {
	[TestFixture]
	public class PdbReaderTest : BaseTestNoShell {
		protected override void DoOneTest(string testName) {
			ParsedPdb pdb = PdbReader.ReadPdb(new FileSystemPath(GetTestDataFilePath(testName + ".pdb")), PdbParseLevel.None);
			Assert.IsNotNull(pdb);
			var builder = new StringBuilder();
			pdb.DumpSelf(new System.IO.StringWriter(builder));
			// The expectation is named by the bare test name, unlike the .pdbfile name PdbFileTest
			// uses in the same folder.
			Check(testName, builder.ToString(), "Content differs");
		}

		protected override string RelativeTestDataPath {
			get { return @"metadata/PdbReader"; }
		}

		[Test]
		public void Mscorlib() {
			DoOneTest("mscorlib");
		}

		[Test]
		public void SymWrapper() {
			DoOneTest("ISymWrapper");
		}

		[Test]
		public void System() {
			DoOneTest("System");
		}

		[Test]
		public void SystemCore() {
			DoOneTest("System.Core");
		}

		[Test]
		public void SystemXmlLinq() {
			DoOneTest("System.Xml.Linq");
		}
	}
}
