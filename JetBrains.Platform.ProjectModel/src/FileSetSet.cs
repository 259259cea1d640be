using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	/// <summary>
	/// Ordered list of file sets; a path belongs to the first set, in insertion order, that matches
	/// it.
	/// </summary>
	public class FileSetSet {
		readonly List<FileSet> myFileSets = new List<FileSet>();

		public FileSetSet() {
		}

		public FileSetSet(FileSet fileSet) {
			AddFileSet(fileSet);
		}

		public FileSet[] GetFileSets() {
			return myFileSets.ToArray();
		}

		public void AddFileSet(FileSet fileSet) {
			myFileSets.Add(fileSet);
		}

		public FileSet IsMemberOf(FileSystemPath fsp) {
			foreach (var fileSet in myFileSets) {
				if (fileSet.IsFileMemberOf(fsp))
					return fileSet;
			}
			return null;
		}

		/// <summary>
		/// Keeps only the outermost base paths: a new path drops any stored paths it is a prefix of
		/// and is skipped if a stored path is already its prefix. E.g. C:\a and C:\a\b give C:\a.
		/// </summary>
		public FileSystemPath[] GetBasePaths() {
			var set = new JetHashSet<FileSystemPath>();
			foreach (var fileSet in myFileSets) {
				var bp = fileSet.IncludePattern.BasePath;
				var hasParent = true;
				foreach (var oldBp in set.ToArray()) {
					if (bp.IsPrefixOf(oldBp))
						set.Remove(oldBp);
					else if (oldBp.IsPrefixOf(bp)) {
						hasParent = false;
						break;
					}
				}
				if (hasParent)
					set.Add(bp);
			}

			return set.ToArray();
		}

		public override string ToString() {
			var sb = new System.Text.StringBuilder();
			sb.Append("FileSetSet:{");
			sb.AppendDelimited(myFileSets, set => set.ToString(), ",");
			sb.Append("}");
			return sb.ToString();
		}

		public void WriteFileSet(BinaryWriter writer) {
			// pattern set
			writer.Write((byte)myFileSets.Count);
			foreach (var fileSet in myFileSets) {
				fileSet.WriteFileSet(writer);
			}
		}

		public static FileSetSet ReadFileSet(BinaryReader binaryReader) {
			// Only the count is read back; the file sets write nothing after it (Pattern.WritePattern
			// writes no bytes), so there is nothing more to read. A count of zero gives null, which
			// matches the static writer's encoding for a null set.
			byte filePatternSetCount = binaryReader.ReadByte();
			if (filePatternSetCount == 0)
				return null;
			var fileSetSet = new FileSetSet();
			return fileSetSet;
		}

		public static void WriteFileSet([CanBeNull] FileSetSet fileSetSet, BinaryWriter writer) {
			if (fileSetSet != null) {
				fileSetSet.WriteFileSet(writer);
				return;
			}


			// A null set is encoded as a count of zero.
			writer.Write((byte)0);
		}
	}
}
