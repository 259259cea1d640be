/*
 * Base class for depth-first walks over a tree model, starting at the children of model.Root.
 * Subclasses override OnBeforeVisit and OnVisit, and returning Finish from either one stops the
 * entire walk. The path list and visited set are shared across the walk and hold only the chain of
 * ancestors of the current node. A node is therefore skipped only when it already appears above
 * itself.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public abstract class ModelVisitor
  {
    protected enum VisitResult
    {
      Finish,
      Continue
    }
    
    protected IEqualityComparer<object> Comparer { get; private set; }
    
    public void Visit(ITreeModelProvider model)
    {
      // Set before traversal, so that the visited set and subclasses compare nodes with the
      // model's comparer.
      Comparer = model.GetCustomEqualityComparerOrDefault();
      var parentPath = new List<object>();
      var visited = new HashSet<object>(Comparer);
      var roots = (IList) model.GetChildren(model.Root);
      foreach (var root in roots)
      {
        var result = Visit(root, model, parentPath, visited);
        if (result == VisitResult.Finish)
          return;
      }
    }

    private VisitResult Visit(object root, ITreeModelProvider model, List<object> path, HashSet<object> visited)
    {
      if (visited.Contains(root))
        return VisitResult.Continue;

      // OnBeforeVisit sees only the path of ancestors, without the node itself.
      var result = OnBeforeVisit(root, model, path, visited);
      if (result == VisitResult.Finish)
        return VisitResult.Finish;

      visited.Add(root);
      path.Add(root);

      result = OnVisit(root, model, path, visited);
      if (result == VisitResult.Continue && model.HasChildren(root))
      {
        var children = model.GetChildren(root);
        if (children != null)
        {
          foreach (var child in children)
          {
            result = Visit(child, model, path, visited);
            if (result == VisitResult.Finish)
              break;
          }
        }
      }

      // Undoing both additions on the way out lets the same node be visited again through a
      // different parent.
      path.RemoveAt(path.Count - 1);
      visited.Remove(root);
      
      return result;
    }

    protected virtual VisitResult OnVisit(object root, ITreeModelProvider model, List<object> path,
                                          HashSet<object> visited)
    {
      return VisitResult.Continue;
    }
    
    protected virtual VisitResult OnBeforeVisit(object root, ITreeModelProvider model, List<object> parentPath,
                                                HashSet<object> visited)
    {
      return VisitResult.Continue;
    }
  }
}
