using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// Defines a text range within a text in file.
  /// </summary>
  public struct ProjectFileTextRange
  {
    /// <summary>
    /// Built through the unchecked constructor, so its file is null and its range invalid; IsValid
    /// is false.
    /// </summary>
    public static readonly ProjectFileTextRange Invalid = new ProjectFileTextRange(null, TextRange.InvalidRange, true);
    private readonly IProjectFile myProjectFile;
    private readonly TextRange myTextRange;

    /// <param name="projectFile">File.</param>
    /// <param name="offset">Starting offset for range. A new <code>TextRange(offset)</code> is created.</param>
    public ProjectFileTextRange(IProjectFile projectFile, int offset) : this(projectFile, new TextRange(offset))
    {
    }
    
    /// <exception cref="ArgumentNullException">If <paramref name="projectFile"/> is null.</exception>
    /// <exception cref="ArgumentException">If range is not valid.</exception>
    /// <param name="projectFile">File.</param>
    /// <param name="textRange">Character range in file.</param>
    public ProjectFileTextRange(IProjectFile projectFile, TextRange textRange)
    {
      // Public constructors refuse a null file or an invalid range; only Invalid bypasses these
      // checks.
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      if (!textRange.IsValid) throw new ArgumentException("TextRange must be valid.", "textRange");
      
      myProjectFile = projectFile;
      myTextRange = textRange;
    }

    /// <summary>
    /// The bool parameter only selects this overload and is ignored.
    /// </summary>
    private ProjectFileTextRange(IProjectFile projectFile, TextRange textRange, bool invalid) // Private constructor for invalid range
    {
      myProjectFile = projectFile;
      myTextRange = textRange;
    }

    /// <summary>
    /// Gets file. Can be null.
    /// </summary>
    public IProjectFile ProjectFile
    {
      // Null only for Invalid or a default-constructed struct.
      get { return myProjectFile; }
    }

    /// <summary>
    /// Gets character range in file. Can be invalid.
    /// </summary>
    public TextRange TextRange
    {
      get { return myTextRange; }
    }

    /// <summary>
    /// Gets whether the range points to a valid element in a project file.
    /// </summary>
    public bool IsValid
    {
      // Also turns false later once the file itself becomes invalid, even though construction
      // checks passed.
      get { return myProjectFile != null && myProjectFile.IsValid() && myTextRange.IsValid; }
    }
  }
}
