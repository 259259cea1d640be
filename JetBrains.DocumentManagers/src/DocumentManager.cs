using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;

namespace JetBrains.DocumentManagers
{
  /// <summary>
  /// The documents of a solution's project files: one document per project file, made by the
  /// solution's <see cref="IDocumentOverProjectFileFactory"/> when first asked for and kept while the
  /// file stays in the solution; and the project file a document was made for.
  /// </summary>
  [SolutionComponent]
  public class DocumentManager
  {
    /// <summary>When set, the documents log what happens to them.</summary>
    public static bool OptionTrace = false;

    [NotNull] private readonly DocumentsOnProjectFiles myDocumentsOnProjectFiles;
    [NotNull] private readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;
    [NotNull] private readonly IDocumentOverProjectFileFactory myDocumentOverProjectFileFactory;

    public DocumentManager([NotNull] DocumentsOnProjectFiles documentsOnProjectFiles,
      [NotNull] DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage,
      [NotNull] IDocumentOverProjectFileFactory documentOverProjectFileFactory)
    {
      if (documentsOnProjectFiles == null) throw new ArgumentNullException("documentsOnProjectFiles");
      if (documentToProjectFileMappingStorage == null) throw new ArgumentNullException("documentToProjectFileMappingStorage");
      if (documentOverProjectFileFactory == null) throw new ArgumentNullException("documentOverProjectFileFactory");
      myDocumentsOnProjectFiles = documentsOnProjectFiles;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
      myDocumentOverProjectFileFactory = documentOverProjectFileFactory;
    }

    /// <summary>The document manager of the solution.</summary>
    [NotNull]
    public static DocumentManager GetInstance([NotNull] ISolution solution)
    {
      if (solution == null) throw new ArgumentNullException("solution");
      return solution.GetComponent<DocumentManager>();
    }

    /// <summary>The document of the project file; the first call makes it from the file.</summary>
    [NotNull]
    public IDocument GetOrCreateDocument([NotNull] IProjectFile projectFile)
    {
      return myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile, myDocumentOverProjectFileFactory);
    }

    /// <summary>The project file the document was made for; null for any other document.</summary>
    [CanBeNull]
    public IProjectFile TryGetProjectFile([NotNull] IDocument document)
    {
      return myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);
    }
  }
}
