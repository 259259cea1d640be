/*
 * Golden-file tests that open a .pdb from the shared metadata/PdbReader test data folder, parse it
 * with PdbFile and write its module table, name index and name stream as text into one
 * StringBuilder. Check then compares that text with the stored testName.pdbfile expectation. The
 * dump helpers run in a fixed order, and the expected file lists the sections in that same order.
 */
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Application.Test;
using JetBrains.Metadata.Utils.Pdb;
using NUnit.Framework;

namespace JetBrains.Metadata {
	[TestFixture]
	public class PdbFileTest : BaseTestNoShell {
		protected override void DoOneTest(string testName) {
			// The read-only stream stays open until after Check, so every dump helper reads from a
			// live stream.
			using (var stream = new FileStream(GetTestDataFilePath(testName + ".pdb"), FileMode.Open, FileAccess.Read)) {
				var pdbFile = new PdbFile(stream);
				var builder = new StringBuilder();
				DumpDbi(pdbFile, builder);
				DumpNameIndex(pdbFile, builder);
				DumpNameStream(pdbFile, builder);
				Check(testName + ".pdbfile", builder.ToString(), "Content differs");
			}
		}

		private static void DumpDbi(PdbFile pdbFile, StringBuilder builder) {
			DbiStreamInfo dbiInfo = pdbFile.Dbi;
			builder.AppendLine("* Modules");
			builder.AppendLine("  FileInfo section size: " + dbiInfo.Header.FileInfoSize);
			foreach (var m in dbiInfo.Modules) {
				builder.AppendLine("  - " + m.ModuleName);
				builder.AppendLine("    objname: " + m.ObjectName);
				builder.AppendLine("    files: " + m.Files);
				// Files is looked up by the module object itself, so each module's file names are
				// printed directly under that module's entry.
				foreach (var file in dbiInfo.FileInfo.Files[m]) {
					builder.AppendLine("      * " + file);
				}
			}
		}

		private static void DumpNameIndex(PdbFile pdbFile, StringBuilder builder) {
			builder.AppendLine("* Name index");
			var nameIndex = pdbFile.NameIndex.ToList();
			// Sorting by value keeps the output independent of the order in which NameIndex
			// enumerates its pairs.
			nameIndex.Sort((x, y) => x.Value.CompareTo(y.Value));
			foreach (var p in nameIndex) {
				// Value is printed before key here, the reverse of DumpNameStream, so the sorted
				// column comes first.
				builder.AppendFormat("  {0} {1}", p.Value, p.Key);
				builder.AppendLine();
			}
		}

		private static void DumpNameStream(PdbFile pdbFile, StringBuilder builder) {
			builder.AppendLine("* Name stream");
			var nameStream = pdbFile.NameStream.ToList();
			// Sorted by key, the field DumpNameStream prints first, so the expected text stays
			// stable.
			nameStream.Sort((x, y) => x.Key.CompareTo(y.Key));
			foreach (var p in nameStream) {
				builder.AppendFormat("  {0} {1}", p.Key, p.Value);
				builder.AppendLine();
			}
		}

		protected override string RelativeTestDataPath {
			get { return @"metadata/PdbReader"; }
		}

		[Test]
		public void Mscorlib() {
			DoOneTest("mscorlib");
		}

		[Test]
		public void SampleProject() {
			DoOneTest("SampleProject");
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

		[Test]
		public void T1() {
			DoOneTest("1");
		}

		[Test]
		public void T10() {
			DoOneTest("10");
		}

		[Test]
		public void T11() {
			DoOneTest("11");
		}

		[Test]
		public void T2() {
			DoOneTest("2");
		}

		[Test]
		public void T3() {
			DoOneTest("3");
		}

		[Test]
		public void T4() {
			DoOneTest("4");
		}

		[Test]
		public void T5() {
			DoOneTest("5");
		}

		[Test]
		public void T6() {
			DoOneTest("6");
		}

		[Test]
		public void T7() {
			DoOneTest("7");
		}

		[Test]
		public void T8() {
			DoOneTest("8");
		}

		[Test]
		public void T9() {
			DoOneTest("9");
		}
	}
}
