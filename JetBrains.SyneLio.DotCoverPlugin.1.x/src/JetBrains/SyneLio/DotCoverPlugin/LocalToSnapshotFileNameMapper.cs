/*
 * Maps a local source file path to a path recorded in a coverage snapshot by matching trailing
 * path components. Snapshot paths with the same file name, compared case-insensitively, are scored
 * by the longest suffix of the local path they end with. The best-scoring path is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotCover.CoverageModel;
using JetBrains.Util;

namespace JetBrains.SyneLio.DotCoverPlugin
{
	public class LocalToSnapshotFileNameMapper : IFileNameMapper
	{
		private readonly FileSystemPath[] myFileNamesFromSnapshot;


		public LocalToSnapshotFileNameMapper(IEnumerable<string> fileNamesDefinedInSnapshot)
		{
			myFileNamesFromSnapshot = fileNamesDefinedInSnapshot.Select(fileName => new FileSystemPath(fileName)).ToArray();
		}


		#region IFileNameMapper members

		public int Priority
		{
			get { return 1; }
		}

		/// <summary>
		/// Example: for local C:\a\src\x\Foo.cs, the snapshot paths D:\b\src\x\Foo.cs and
		/// D:\c\y\Foo.cs score 3 (src\x\Foo.cs) and 1 (Foo.cs), so the first is returned. The
		/// method returns null when no snapshot path shares the file name.
		/// </summary>
		public string MapFileName(string fileName)
		{
			FileSystemPath localPath = new FileSystemPath(fileName);
			var result = new OneToListMap<int, FileSystemPath>();
			foreach (FileSystemPath snapshowFile in myFileNamesFromSnapshot.Where(path => path.Name.Equals(localPath.Name, StringComparison.OrdinalIgnoreCase)))
			{
				// Components are trimmed from the front, so the first suffix that matches is the
				// longest one. The break keeps only that score.
				for (FileSystemPath lastPartOfLocalPath = new FileSystemPath(fileName);
					!lastPartOfLocalPath.IsEmpty;
					lastPartOfLocalPath = lastPartOfLocalPath.RemoveFirstComponent()
				)
				{
					if (lastPartOfLocalPath.IsSuffixOf(snapshowFile))
					{
						result.Add(lastPartOfLocalPath.GetPathComponents().Count(), snapshowFile);
						break;
					}
				}
			}

			if (result.IsEmpty())
			{
				LogMessage("Suitable file is not found for file name {0}", fileName.QuoteIfNeeded());
				return null;
			}

			// Only the highest score is used. When several paths share it, the first entry in its
			// list is taken.
			IList<FileSystemPath> files = result[result.Keys.Max()];
			if (!files.CountIs(1))
			{
				LogMessage("Several suitable files found for file name {0}. First one would be used.", fileName.QuoteIfNeeded());
			}

			FileSystemPath suitable = files.First();
			LogMessage("Suitable file {0} found for file name {1}.", suitable.QuoteIfNeeded(), fileName.QuoteIfNeeded());

			return suitable.FullPath;
		}

		private static void LogMessage(string messageFormat, params object[] args)
		{
			Logger.LogMessage(LoggingLevel.NORMAL, messageFormat, args);
		}

		#endregion IFileNameMapper members
	}
}
