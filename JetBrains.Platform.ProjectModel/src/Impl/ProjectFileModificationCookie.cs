/*
 * Wraps a ModificationCookie together with the project files the modification concerns, so whoever
 * holds the cookie can read which files it covers.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class ProjectFileModificationCookie : ModificationCookie
  {
		private readonly ICollection<IProjectFile> myProjectFiles;

		/// <summary>
		/// A null collection is rejected, but an empty one is accepted. The reference is stored as
		/// given, so ProjectFiles returns the caller's own collection.
		/// </summary>
		public ProjectFileModificationCookie(EnsureWritableResult ensureWritableResult, [NotNull] ICollection<IProjectFile> projectFiles)
			: base(ensureWritableResult)
		{
			if (projectFiles == null)
				throw new ArgumentNullException("projectFiles");

			myProjectFiles = projectFiles;
		}

    public ProjectFileModificationCookie(EnsureWritableResult ensureWritableResult, [NotNull] ICollection<IProjectFile> projectFiles, string message)
      : base(ensureWritableResult, message)
		{
			if (projectFiles == null)
				throw new ArgumentNullException("projectFiles");

			myProjectFiles = projectFiles;
		}

   	[NotNull]
		public ICollection<IProjectFile> ProjectFiles
		{
			get { return myProjectFiles; }
		}
  }
}
