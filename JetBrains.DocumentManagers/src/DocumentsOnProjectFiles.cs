using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;

namespace JetBrains.DocumentManagers
{
  /// <summary>
  /// Makes and keeps the documents of project files: a project file's document is made once, by the
  /// factory given, and found again in the mapping storage; when the file (or the folder or project
  /// holding it) leaves the solution, its mapping is taken out.
  /// </summary>
  [SolutionComponent]
  public class DocumentsOnProjectFiles
  {
    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;

    public DocumentsOnProjectFiles([NotNull] Lifetime lifetime, [NotNull] ISolution solution, [NotNull] ChangeManager changeManager,
      [NotNull] DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage)
    {
      if (solution == null) throw new ArgumentNullException("solution");
      if (documentToProjectFileMappingStorage == null) throw new ArgumentNullException("documentToProjectFileMappingStorage");
      mySolution = solution;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
      changeManager.Changed2.Advise(lifetime, OnChanged);
    }

    [NotNull]
    public IDocument GetOrCreateDocument([NotNull] IProjectFile projectFile, [NotNull] IDocumentOverProjectFileFactory factory)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      if (factory == null) throw new ArgumentNullException("factory");
      // One lock for look-up and creation, so two callers never make two documents of one file.
      lock (myDocumentToProjectFileMappingStorage)
      {
        IDocument document = myDocumentToProjectFileMappingStorage.TryGetDocument(projectFile);
        if (document != null)
          return document;
        document = factory.CreateNewDocument(projectFile);
        myDocumentToProjectFileMappingStorage.SetMapping(projectFile, document);
        return document;
      }
    }

    private void OnChanged(ChangeEventArgs args)
    {
      var change = args.ChangeMap.GetChange<ProjectModelChange>(mySolution);
      if (change == null)
        return;
      var removedItems = new List<IProjectItem>();
      change.VisitItemDeltasRecursively(delta =>
      {
        if (delta.IsRemoved)
          removedItems.Add(delta.ProjectItem);
      });
      if (removedItems.Count == 0)
        return;
      // A removed folder or project takes the documents of the files inside it along.
      var projectFiles = myDocumentToProjectFileMappingStorage.Select(pair => pair.Key)
        .Where(file => IsInsideAny(file, removedItems)).ToList();
      foreach (IProjectFile projectFile in projectFiles)
        myDocumentToProjectFileMappingStorage.RemoveExplicitly(projectFile);
    }

    private static bool IsInsideAny([NotNull] IProjectItem item, [NotNull] ICollection<IProjectItem> removedItems)
    {
      for (IProjectItem current = item; current != null; current = current.ParentFolder)
      {
        if (removedItems.Contains(current))
          return true;
      }
      return false;
    }
  }
}
