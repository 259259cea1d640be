/*
 * Tracks pointers to project model elements so that a pointer survives its element being removed
 * and added again. Each pointer holds either a live element or a persistent id string. Three maps
 * share state under one lock: pointer to data, element to pointers, and persistent id to pointers.
 * CreatePointer reuses a pointer already indexed for the element or id, and only otherwise
 * registers a new one. Solution change events pass through the visitor to ElementRemoved, which
 * moves pointers from the element index to the id index, and to ElementAdded, which moves them
 * back and merges their data.
 */
namespace JetBrains.ProjectModel.Impl
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DataFlow;
  using JetBrains.Util;

  [SolutionComponent]
  internal class ProjectModelElementPointerManagerImpl : ProjectModelElementPointerManager, IDisposable
  {
    #region Private fields.

    /// <summary>
    /// Has no members. Its object identity alone is the key into myData and the pointer
    /// collections, so two pointers stay distinct even when they target the same element.
    /// </summary>
    private class Pointer : IProjectModelElementPointer
    {
    }

    /// <summary>
    /// Holds at most one of an element or a persistent id, because each setter clears the other
    /// field. For example, setting Element on data that holds id "abc" leaves PersistentId null.
    /// </summary>
    private class PointerData
    {
      private IProjectModelElement myElement;
      private string myPersistentId;
      
      public PointerData([NotNull] IProjectModelElement element)
      {
        Element = element;
      }

      public PointerData([NotNull] string persistentId)
      {
        PersistentId = persistentId;
      }

      public IProjectModelElement Element
      {
        get { return myElement; }
        set
        {
          myElement = value;
          myPersistentId = null;
        }
      }

      public string PersistentId
      {
        get { return myPersistentId; }
        set
        {
          myPersistentId = value;
          myElement = null;
        }
      }

      public override string ToString()
      {
        return ToString(FileSystemPath.Empty);
      }

      /// <summary>
      /// Formats the data as "(name, id)" and prints "null" for whichever side is missing. For
      /// example, an id-only entry prints as "(null, abc)".
      /// </summary>
      public string ToString(FileSystemPath basePath)
      {
        return
          string.Format(
            "({0}, {1})",
            GetElementName(Element, basePath),
            PersistentId ?? "null");
      }
    }

    /// <summary>
    /// Buffers formatted lines and writes them, sorted, to the writer only in Dispose. Dump output
    /// therefore does not depend on map enumeration order, and nothing is written if Dispose is
    /// never called.
    /// </summary>
    private class SortedDumper : IDisposable
    {
      private readonly TextWriter myWriter;
      private readonly List<string> myStrings= new List<string>();

      public SortedDumper(TextWriter writer)
      {
        myWriter = writer;
      }

      [StringFormatMethod("format")]
      public void WriteLine(string format, params object[] args)
      {
        myStrings.Add(string.Format(format, args));
      }

      public void Dispose()
      {
        myStrings.Sort();
        foreach (string s in myStrings)
          myWriter.WriteLine(s);
      }
    }

    #endregion

    #region JetBrains.ProjectModel.ProjectModelElementPointerManager Members

    /// <summary>
    /// Looks for a pointer in this order. An existing pointer for the element is returned first.
    /// Failing that, for an IProjectElement, every pointer waiting on its current persistent id is
    /// rebound to the element and the first one is returned. A new pointer is made only if neither
    /// search finds one.
    /// </summary>
    public override IProjectModelElementPointer CreatePointer(IProjectModelElement element)
    {
      lock (myLockObject)
      {
        // find existed
        IProjectModelElementPointer elementPointer = FindPointers(element).FirstOrDefault();
        if (elementPointer != null)
          return elementPointer;
        
        if (element is IProjectElement)
        {
          string oldPersistentID = ((IProjectElement) element).GetPersistentID();
          IEnumerable<IProjectModelElementPointer> pointers = FindPointers(oldPersistentID);

          bool pointerFound = false;
          pointers.ForEach(delegate(IProjectModelElementPointer pointer)
            {
              PointerData data = GetData(pointer);
              data.Element = element;

              AddPointer(element, pointer);
              if (!pointerFound)
              {
                pointerFound = true;
                elementPointer = pointer;
              }
            });

          if (pointerFound)
          {
            // The id entry is dropped only after all of its pointers were added to the element
            // index, so no pointer is left indexed under both.
            myPersistentIdToPointerMap.Remove(oldPersistentID);
            return elementPointer;
          }
        }

        elementPointer = new Pointer();
        myData.Add(elementPointer, new PointerData(element));
        AddPointer(element, elementPointer);

        return elementPointer;
      }
    }

    /// <summary>
    /// Returns an existing pointer for the id if there is one. If the solution can resolve the id,
    /// the pointer is created for the element instead, so a live element never gets an id-only
    /// entry.
    /// </summary>
    public override IProjectModelElementPointer CreatePointer(string persistentId)
    {
      lock (myLockObject)
      {
        // find existed
        IProjectModelElementPointer persistentIdPointer = FindPointers(persistentId).FirstOrDefault();
        if (persistentIdPointer != null)
          return persistentIdPointer;
            
        IProjectElement element = mySolution.FindElementByPersistentID(persistentId);
        if (element != null)
          return CreatePointer(element);

        persistentIdPointer = new Pointer();
        myData.Add(persistentIdPointer, new PointerData(persistentId));
        AddPointer(persistentId, persistentIdPointer);

        return persistentIdPointer;
      }
    }

    /// <summary>
    /// Returns an element-bound pointer's element only while it is valid; an invalid element yields
    /// null, but the pointer stays bound. For an id-only pointer, the solution is queried. On
    /// success the pointer is rebound and moved from the id index to the element index, so later
    /// calls skip the lookup.
    /// </summary>
    public override IProjectModelElement GetValidProjectModelElement(IProjectModelElementPointer pointer)
    {
      lock (myLockObject)
      {
        PointerData data = GetData(pointer);
        if (data == null)
          return null;

        IProjectModelElement element = data.Element;
        if (element != null)
          return IsElementValid(element) ? element : null;

        string oldPersistentId = data.PersistentId;
        // Pointers holding the sentinel id are never looked up in the solution.
        if (oldPersistentId != INVALID_PERSISTENT_ID)
        {
          element = mySolution.FindElementByPersistentID(oldPersistentId);
          if (element != null)
          {
            data.Element = element;

            myPersistentIdToPointerMap.Remove(oldPersistentId);
            AddPointer(element, pointer);
          }
        }

        return element;
      }
    }

    /// <summary>
    /// Prefers the stored id. An empty stored id falls through with Element null, which
    /// IsElementValid accepts, and the final cast then yields null. An element-bound pointer gets
    /// its id from the element only when that element is a valid IProjectElement.
    /// </summary>
    public override string GetPersistentId(IProjectModelElementPointer pointer)
    {
      lock (myLockObject)
      {
        PointerData data = GetData(pointer);
        if (data == null)
          return null;

        string persistentId = data.PersistentId;
        if (!string.IsNullOrEmpty(persistentId))
          return persistentId;

        IProjectModelElement element = data.Element;
        if (!IsElementValid(element))
          return null;
        
        var projectElement = element as IProjectElement;
        return projectElement != null ? projectElement.GetPersistentID() : null;
      }
    }

    /// <summary>
    /// Like the other public members, this reads the maps under the lock.
    /// </summary>
    public override IList<IProjectModelElementPointer> GetAllPointersToTheSameElement(IProjectModelElementPointer pointer)
    {
      // Returns a new list so the caller can iterate it after the lock is released. An unknown
      // pointer gives an empty array. A bound pointer is looked up by element, and an unbound one
      // by id.
      lock (myLockObject)
      {
        var pointerData = GetData(pointer);
        if (pointerData == null)
          return EmptyArray<IProjectModelElementPointer>.Instance;

        if (pointerData.Element!=null)
          return new List<IProjectModelElementPointer>(FindPointers(pointerData.Element));

        return new List<IProjectModelElementPointer>(FindPointers(pointerData.PersistentId));
      }
    }

    /// <summary>
    /// Writes two sections, each sorted on its own: element entries as "type name =&gt; (name, id)"
    /// and id entries as "id =&gt; (name, id)". Holding the lock for the whole dump keeps the two
    /// sections consistent with each other.
    /// </summary>
    public override void Dump(TextWriter writer, FileSystemPath basePath)
    {
      lock (myLockObject)
      {
        writer.WriteLine("ProjectModelElements:");
        using (var dumper = new SortedDumper(writer))
          myElementToPointerMap.ForEach(pair =>
            {
              IProjectModelElement element = pair.Key;
              string elementName = GetElementName(element, basePath);

              foreach (IProjectModelElementPointer pointer in pair.Value)
              {
                PointerData pointerData = GetData(pointer);
                dumper.WriteLine("{0} {1} => {2}", element.GetType(), elementName, pointerData.ToString(basePath));
              }
            });

        writer.WriteLine("PersistentIds:");
        using (var dumper = new SortedDumper(writer))
          myPersistentIdToPointerMap.ForEach(pair => pair.Value.ForEach(pointer =>
            {
              PointerData data = GetData(pointer);
              dumper.WriteLine("{0} => {1}", pair.Key, data.ToString(basePath));
            }));
      }
    }

    /// <summary>
    /// For project items other than projects, returns the location relative to basePath when both
    /// paths are non-empty, so dumps do not depend on where the solution lives. Projects and all
    /// other cases use Name.
    /// </summary>
    private static string GetElementName(IProjectModelElement element, FileSystemPath basePath)
    {
      if (element == null)
        return "null";

      var projectItem = element as IProjectItem;
      if (projectItem != null && !(projectItem is IProject))
      {
        FileSystemPath location = projectItem.Location;
        if (!location.IsEmpty && !basePath.IsEmpty)
          return location.ConvertToRelativePath(basePath).ToString();
      }

      return element.Name;
    }

    #endregion

    #region Constructor and instance variables

    /// <summary>
    /// Sentinel id. ElementRemoved keeps pointers carrying it out of the id index, and
    /// GetValidProjectModelElement never resolves them.
    /// </summary>
    private const string INVALID_PERSISTENT_ID = "{03FD3381-0EEF-44c8-A440-6519157448CD}";

    private readonly ISolution mySolution;
    private readonly IShellLocks myShellLocks;
    private readonly object myLockObject = new object();

    /// <summary>
    /// Maps each pointer to its data. After SqeezePointerData runs, several pointers may share one
    /// PointerData instance.
    /// </summary>
    private readonly WeakToStrongDictionary<IProjectModelElementPointer, PointerData>
      myData = new WeakToStrongDictionary<IProjectModelElementPointer, PointerData>();

    private readonly WeakToStrongDictionary<IProjectModelElement, WeakCollection<IProjectModelElementPointer>>
      myElementToPointerMap = new WeakToStrongDictionary<IProjectModelElement, WeakCollection<IProjectModelElementPointer>>();

    /// <summary>
    /// Uses a case-insensitive comparer, so "ABC" and "abc" share one entry.
    /// </summary>
    private readonly WeakToStrongDictionary<string, WeakCollection<IProjectModelElementPointer>> myPersistentIdToPointerMap
      = new WeakToStrongDictionary<string, WeakCollection<IProjectModelElementPointer>>(StringComparer.OrdinalIgnoreCase);

    public ProjectModelElementPointerManagerImpl(Lifetime lifetime, ISolution solution,
      IShellLocks shellLocks, ChangeManager changeManager)
    {
      mySolution = solution;
      myShellLocks = shellLocks;

      // Stays subscribed for the given lifetime, and each change reaches OnChanged.
      changeManager.Changed2.Advise(lifetime, OnChanged);
    }

    private void OnChanged(ChangeEventArgs args)
    {
      // Only this solution's project model change is visited; a null change means there is nothing
      // to process.
      var change = args.ChangeMap.GetChange<ProjectModelChange>(mySolution);
      if (change != null)
        change.Accept(new MyVisitor(this));
    }

    /// <summary>
    /// Removals bind pointers back to the old id, while additions and moves in or out rebind
    /// pointers to the element. The base call runs after this item is handled.
    /// </summary>
    private class MyVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly ProjectModelElementPointerManagerImpl myParent;

      public MyVisitor(ProjectModelElementPointerManagerImpl parent)
      {
        myParent = parent;
      }

      public override void VisitItemDelta(ProjectItemChange change)
      {
        if (change.IsRemoved)
        {
          myParent.ElementRemoved(change.ProjectModelElement, change.OldPersistentId);
        }
        else if (change.IsAdded)
        {
          myParent.ElementAdded(change.ProjectModelElement, change.OldPersistentId);
        }
        else if (change.IsMovedIn || change.IsMovedOut)
        {
          myParent.ElementAdded(change.ProjectModelElement, change.OldPersistentId);
        }
        base.VisitItemDelta(change);
      }
    }

    /// <summary>
    /// Returns null for a null pointer or for one that is not in myData.
    /// </summary>
    [CanBeNull]
    private PointerData GetData([CanBeNull] IProjectModelElementPointer pointer)
    {
      if (pointer == null)
        return null;

      PointerData data;
      return !myData.TryGetValue(pointer, out data) ? null : data;
    }

    #endregion

    #region Extracted data

    /// <summary>
    /// Returns the stored collection itself rather than a copy, so it reflects later changes.
    /// Callers that modify the same map while iterating take a ToList copy first.
    /// </summary>
    private IEnumerable<IProjectModelElementPointer> FindPointers(IProjectModelElement element)
    {
      lock (myLockObject)
      {
        WeakCollection<IProjectModelElementPointer> pointers;
        return myElementToPointerMap.TryGetValue(element, out pointers)
          ? pointers
          : EmptyList<IProjectModelElementPointer>.InstanceList;
      }
    }

    /// <summary>
    /// Creates the element's collection on first use. A pointer already present is logged as an
    /// error and not added again, so each collection holds a given pointer at most once.
    /// </summary>
    private void AddPointer(IProjectModelElement element, IProjectModelElementPointer pointer)
    {
      lock (myLockObject)
      {
        WeakCollection<IProjectModelElementPointer> pointers;
        if (!myElementToPointerMap.TryGetValue(element, out pointers))
        {
          pointers = new WeakCollection<IProjectModelElementPointer>();
          myElementToPointerMap.Add(element, pointers);
        }

        if (pointers.Contains(pointer))
        {
          PointerData pointerData = GetData(pointer);
          Logger.LogError("duplicated pointer for {0}: {1}", element.Name, pointerData);
          return;
        }

        pointers.Add(pointer);
      }
    }

    private IEnumerable<IProjectModelElementPointer> FindPointers(string persistentId)
    {
      lock (myLockObject)
      {
        WeakCollection<IProjectModelElementPointer> pointers;
        return myPersistentIdToPointerMap.TryGetValue(persistentId, out pointers)
          ? pointers
          : EmptyList<IProjectModelElementPointer>.InstanceList;
      }
    }

    /// <summary>
    /// Same as the element overload, but indexes the pointer by persistent id.
    /// </summary>
    private void AddPointer(string persistentId, IProjectModelElementPointer pointer)
    {
      lock (myLockObject)
      {
        WeakCollection<IProjectModelElementPointer> pointers;
        if (!myPersistentIdToPointerMap.TryGetValue(persistentId, out pointers))
        {
          pointers = new WeakCollection<IProjectModelElementPointer>();
          myPersistentIdToPointerMap.Add(persistentId, pointers);
        }

        if (pointers.Contains(pointer))
        {
          PointerData pointerData = GetData(pointer);
          Logger.LogError("duplicated pointer for {0}: {1}", persistentId, pointerData);
          return;
        }

        pointers.Add(pointer);
      }
    }

    /// <summary>
    /// Treats null and any element that is not an IProjectElement as valid; only IProjectElement
    /// has IsValid checked.
    /// </summary>
    private static bool IsElementValid(IProjectModelElement element)
    {
      var projectElement = element as IProjectElement;
      return projectElement == null || projectElement.IsValid();
    }

    /// <summary>
    /// Switches every pointer of the removed element to the old id and indexes it under that id
    /// unless the id is the sentinel; the element's entry is dropped. Afterwards, all pointers
    /// under the old id, including any that were already waiting on it, share one PointerData.
    /// </summary>
    private void ElementRemoved(IProjectModelElement element, string oldPersistentId)
    {
      lock (myLockObject)
      {
        List<IProjectModelElementPointer> pointers = FindPointers(element).ToList();
        if (pointers.IsEmpty())
          return;

        foreach (IProjectModelElementPointer pointer in pointers)
        {
          PointerData pointerData = GetData(pointer);
          pointerData.PersistentId = oldPersistentId;

          myElementToPointerMap.Remove(element);

          if (oldPersistentId != INVALID_PERSISTENT_ID)
          {
            AddPointer(oldPersistentId, pointer);
          }
        }

        // merge pointer data
        pointers = FindPointers(oldPersistentId).ToList();
        SqeezePointerData(pointers);
      }
    }

    /// <summary>
    /// Handles only IProjectElement additions. Pointers waiting on the old id are rebound to the
    /// element, and so are those waiting on its current id if that differs. Their id entries are
    /// then removed, so a renamed item picks up pointers made under either id. Finally, all of the
    /// element's pointers share one data object.
    /// </summary>
    private void ElementAdded(IProjectModelElement element, string oldPersistentId)
    {
      var projectElement = element as IProjectElement;
      if (projectElement != null)
      {
        lock (myLockObject)
        {
          // Iterates the live collection. AddPointer here changes only the element map, and the id
          // entry is removed after the loop.
          foreach (IProjectModelElementPointer pointer in FindPointers(oldPersistentId))
          {
            PointerData pointerData = GetData(pointer);
            pointerData.Element = element;
            AddPointer(element, pointer);
          }

          myPersistentIdToPointerMap.Remove(oldPersistentId);

          string persistentId = projectElement.GetPersistentID();
          // This comparison is ordinal, but the map is not: if the two ids differ only by case,
          // the lookup hits the entry just removed and finds nothing.
          if (persistentId != oldPersistentId)
          {
            foreach (IProjectModelElementPointer pointer in FindPointers(persistentId).ToList())
            {
              PointerData pointerData = GetData(pointer);
              pointerData.Element = element;
              AddPointer(element, pointer);
            }

            myPersistentIdToPointerMap.Remove(persistentId);
          }

          // merge pointer data
          List<IProjectModelElementPointer> pointers = FindPointers(element).ToList();
          SqeezePointerData(pointers);
        }
      }
    }

    /// <summary>
    /// Makes the first pointer's data shared by the rest. For example, p0, p1 and p2 with data d0,
    /// d1 and d0 all end up mapped to d0, and d1 is dropped. Afterwards a setter called through any
    /// of these pointers is seen by all of them. Fewer than two pointers need no merge.
    /// </summary>
    private void SqeezePointerData(IList<IProjectModelElementPointer> pointers)
    {
      if (pointers.Count < 2)
        return;

      PointerData data0 = GetData(pointers[0]);
      for (int i = 1; i < pointers.Count; i++)
      {
        IProjectModelElementPointer pointer = pointers[i];
        PointerData pointerData = GetData(pointer);
        if (!ReferenceEquals(pointerData, data0))
        {
          myData.Remove(pointer);
          myData.Add(pointer, data0);
        }
      }
    }

    #endregion

    /// <summary>
    /// Explicit implementation, so it can be called only through IDisposable. Under the lock, each
    /// pointer collection is disposed before its map is cleared and disposed.
    /// </summary>
    void IDisposable.Dispose()
    {
      lock (myLockObject)
      {
        myPersistentIdToPointerMap.ForEach(pair => pair.Value.Dispose());
        myPersistentIdToPointerMap.Clear();
        myPersistentIdToPointerMap.Dispose();

        myElementToPointerMap.ForEach(pair => pair.Value.Dispose());
        myElementToPointerMap.Clear();
        myElementToPointerMap.Dispose();

        myData.Clear();
        myData.Dispose();
      }
    }
  }
}
