using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.DocumentManagers
{
  /// <summary>
  /// Which document belongs to which project file, both ways. A mapping taken out because its file
  /// left the solution is announced by <see cref="RemovedExplicitly"/>; enumerating gives a snapshot
  /// of the pairs.
  /// </summary>
  [SolutionComponent]
  public class DocumentToProjectFileMappingStorage : IEnumerable<KeyValuePair<IProjectFile, IDocument>>
  {
    private readonly BidirectionalMap<IProjectFile, IDocument> myMap = new BidirectionalMap<IProjectFile, IDocument>();

    /// <summary>A project file and its document, after the mapping was taken out.</summary>
    [NotNull]
    public readonly ISignal<Pair<IProjectFile, IDocument>> RemovedExplicitly = new Signal<Pair<IProjectFile, IDocument>>("DocumentToProjectFileMappingStorage.RemovedExplicitly");

    [CanBeNull]
    public IProjectFile TryGetProjectFile([NotNull] IDocument document)
    {
      if (document == null) throw new ArgumentNullException("document");
      IProjectFile projectFile;
      lock (myMap)
        return myMap.TryGetLeftByRight(document, out projectFile) ? projectFile : null;
    }

    [CanBeNull]
    public IDocument TryGetDocument([NotNull] IProjectFile projectFile)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      IDocument document;
      lock (myMap)
        return myMap.TryGetRightByLeft(projectFile, out document) ? document : null;
    }

    /// <summary>Maps the project file to its document; a file has one document.</summary>
    public void SetMapping([NotNull] IProjectFile projectFile, [NotNull] IDocument document)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      if (document == null) throw new ArgumentNullException("document");
      lock (myMap)
        myMap.SetMapping(projectFile, document);
    }

    /// <summary>Takes out the project file's mapping, if any, and announces it.</summary>
    public void RemoveExplicitly([NotNull] IProjectFile projectFile)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      IDocument document;
      lock (myMap)
      {
        if (!myMap.TryGetRightByLeft(projectFile, out document))
          return;
        myMap.RemoveLeft(projectFile);
      }
      RemovedExplicitly.Fire(Pair.Of(projectFile, document));
    }

    public IEnumerator<KeyValuePair<IProjectFile, IDocument>> GetEnumerator()
    {
      lock (myMap)
        return myMap.LeftToRight.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
