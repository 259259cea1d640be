// Stand-in (stubs/ReSharperEngine): issues: what an inspection found in a file (its data), a pointer to one issue of a file's
// issue array, and the issue set that solution-wide analysis fills, file by file.
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Daemon.Impl.ProjectModelWrapper;
using JetBrains.Util;

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis
{
  public interface IIssue
  {
    [NotNull] string InspectionId { get; }
    Severity Severity { get; }
    [NotNull] string Message { get; }
    TextRange Range { get; }
    /// <summary>1-based.</summary>
    int Line { get; }
    [NotNull] IProjectFileWrapper FileWrapper { get; }
  }

  public class IssueData
  {
    public IssueData(string inspectionId, Severity severity, string message, TextRange range, int line)
    {
      InspectionId = inspectionId;
      Severity = severity;
      Message = message;
      Range = range;
      Line = line;
    }

    public string InspectionId { get; private set; }
    public Severity Severity { get; private set; }
    public string Message { get; private set; }
    public TextRange Range { get; private set; }
    public int Line { get; private set; }

    public IssueData Clone()
    {
      return new IssueData(InspectionId, Severity, Message, Range, Line);
    }
  }

  public class IssuePointer : IIssue
  {
    public IssuePointer([NotNull] IssueData[] array, int index, [NotNull] IProjectFileWrapper fileWrapper)
      : this(array, index, fileWrapper, null)
    {
    }

    /// <param name="owner">The issue set the array belongs to; null for an array of its own (a copy).</param>
    public IssuePointer([NotNull] IssueData[] array, int index, [NotNull] IProjectFileWrapper fileWrapper, [CanBeNull] IssueSet owner)
    {
      Array = array;
      Index = index;
      FileWrapper = fileWrapper;
      Owner = owner;
    }

    [NotNull] public IssueData[] Array { get; private set; }
    public int Index { get; private set; }
    public IProjectFileWrapper FileWrapper { get; private set; }
    [CanBeNull] public IssueSet Owner { get; private set; }

    public string InspectionId { get { return Array[Index].InspectionId; } }
    public Severity Severity { get { return Array[Index].Severity; } }
    public string Message { get { return Array[Index].Message; } }
    public TextRange Range { get { return Array[Index].Range; } }
    public int Line { get { return Array[Index].Line; } }
  }

  /// <summary>The issues stored for each analysed file. Read and written under the store's lock.</summary>
  public class IssueStore
  {
    private readonly IssueSet myOwner;
    private readonly Dictionary<IProjectFile, KeyValuePair<IssueData[], IProjectFileWrapper>> myIssues = new Dictionary<IProjectFile, KeyValuePair<IssueData[], IProjectFileWrapper>>();

    internal IssueStore(IssueSet owner)
    {
      myOwner = owner;
    }

    public void RunOperationFromNonPrimaryThread([NotNull] Action operation)
    {
      lock (myIssues)
        operation();
    }

    [NotNull]
    public IList<IssuePointer> GetIssues([NotNull] IProjectFile file)
    {
      lock (myIssues)
      {
        var result = new List<IssuePointer>();
        KeyValuePair<IssueData[], IProjectFileWrapper> stored;
        if (myIssues.TryGetValue(file, out stored))
          for (int i = 0; i < stored.Key.Length; i++)
            result.Add(new IssuePointer(stored.Key, i, stored.Value, myOwner));
        return result;
      }
    }

    internal void SetIssues([NotNull] IProjectFile file, [NotNull] IssueData[] issues, [NotNull] IProjectFileWrapper wrapper)
    {
      lock (myIssues)
        myIssues[file] = new KeyValuePair<IssueData[], IProjectFileWrapper>(issues, wrapper);
    }
  }

  public class IssueSet
  {
    public IssueSet()
    {
      AllIssues = new IssueStore(this);
    }

    [NotNull] public IssueStore AllIssues { get; private set; }
  }
}
