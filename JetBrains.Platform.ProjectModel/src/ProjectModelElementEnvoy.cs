using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.UI.TreeView;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// "Envoy" - representetive of all the bonds of known, 
  /// both internal and external world to an unknown foreigner. 
  /// For foreign heads "Envoy" is known world.
  /// Envoy caches project model element presentation and cleans it when item becomes invalid.
  /// </summary>
  public class ProjectModelElementEnvoy
  {
    /// <summary>
    /// Null for the Empty envoy, whose parameterless constructor sets no fields.
    /// </summary>
    private readonly ISolution mySolution;
    private readonly IProjectModelElementPointer myElementPointer;
    ///<summary>The current pointer maanager.</summary>
    private readonly ProjectModelElementPointerManager myPointerManager;
    /// <summary>
    /// The initial text is replaced by the element name at construction and by each successful
    /// Present, so it remains readable after the element disappears.
    /// </summary>
    private readonly IPresentableItem myCache = new PresentableItem("<NO PRESENTATION>");

    public ProjectModelElementEnvoy([NotNull] IProjectModelElement element, ISolution solution, ProjectModelElementPointerManager pmepm)
    {
      if (element == null) throw new System.ArgumentNullException("element");
      // Only IProjectElement instances are checked; other model elements are always accepted.
      if (!IsElementValid(element))
      {
        throw new System.ArgumentException("item should be valid");
      }

      mySolution = solution;
      myPointerManager = pmepm;
      // The pointer rather than the element is kept, so a removed element resolves to null instead
      // of a stale object.
      myElementPointer = myPointerManager.CreatePointer(element);
      myCache.RichText = element.Name;
    }

    public ProjectModelElementEnvoy([NotNull] IProjectModelElement element)
    {
      if (element == null) throw new System.ArgumentNullException("element");
      if (!IsElementValid(element))
      {
        throw new System.ArgumentException("item should be valid");
      }

      // Uses the element's own solution and that solution's pointer manager.
      mySolution = element.GetSolution();
      myPointerManager = ProjectModelElementPointerManager.GetInstance(mySolution);
      myElementPointer = myPointerManager.CreatePointer(element);
      myCache.RichText = element.Name;
    }

    private ProjectModelElementEnvoy()
    {
    }

    private static bool IsElementValid(IProjectModelElement element)
    {
      var projectElement = element as IProjectElement;
      // Elements that are not IProjectElement count as valid.
      return projectElement == null || projectElement.IsValid();
    }

    [CanBeNull]
    public IProjectModelElement GetValidProjectElement()
    {
      // True only for Empty, which then reports invalid and never touches the null manager.
      if (myElementPointer == null)
        return null;
      return myPointerManager.GetValidProjectModelElement(myElementPointer);
    }

    /// <summary>
    /// Text presentation from presenter is initial, so it is persistent and always returns current cached text.
    /// Can be called from <code>ToString()</code> without problems.
    /// </summary>
    public string Text
    {
      get { return myCache.RichText.Text; }
    }


    /// <summary>
    /// Whether envoy is valid.
    /// </summary>
    public bool IsValid
    {
      get { return GetValidProjectElement() != null; }
    }

    public string Name
    {
      get
      {
        var element = GetValidProjectElement();
        if (element == null) return "$INVALID$";
        return element.Name;
      }
    }

    /// <summary>
    /// Returns solution if the current envoy is valid, null otherwise.
    /// </summary>
    [CanBeNull]
    public ISolution Solution
    {
      // Empty is never valid, so its null solution field is not read.
      get { return IsValid && mySolution.IsValid() ? mySolution : null; }
    }

    private static readonly ProjectModelElementEnvoy ourEmpty = new ProjectModelElementEnvoy();

    public static ProjectModelElementEnvoy Empty
    {
      get { return ourEmpty; }
    }

    public static ProjectModelElementEnvoy Create([CanBeNull] IProjectModelElement element)
    {
      // A null element yields the shared Empty instance, not a new envoy.
      return element == null ? ourEmpty : new ProjectModelElementEnvoy(element);
    }

    /// <summary>
    /// Presents item. If envoy was valid during call of presentation it presents from pointer and overwrites cahed value. 
    /// Otherwise presents from cache.
    /// </summary>
    public void Present<TStructureElement>(
      StructuredPresenter<TStructureElement, IPresentableItem> presenter,
      TStructureElement structureElement,
      IPresentableItem item,
      PresentationState state)
      where TStructureElement : IPresentableStructureElement
    {
      var projectElement = GetValidProjectElement();
      if (projectElement != null)
      {
        presenter.UpdateItem(projectElement, structureElement, item, state);
        // Clones rather than shares the text so later edits to item do not change the cache.
        myCache.RichText = item.RichText.Clone();
        // Images are copied one by one so the cache holds only the latest presentation.
        myCache.Images.Clear();
        foreach (var image in item.Images)
          myCache.Images.Add(image.Icon, image.ToolTipText, image.Placement);
      }
      else
      {
        // Restores from a clone so the caller cannot change the cached text.
        item.RichText = myCache.RichText.Clone();
        item.Images.Clear();
        foreach (PresentableItemImage image in myCache.Images)
        {
          item.Images.Add(image.Icon, image.ToolTipText, image.Placement);
        }
      }
    }

    public override bool Equals(object obj)
    {
      if (this == obj) return true;
      var envoy = obj as ProjectModelElementEnvoy;
      if (envoy == null) return false;
      // Envoys are equal when their pointers are equal, so two envoys for one element match; all
      // Empty-style envoys with null pointers are equal.
      return object.Equals(myElementPointer, envoy.myElementPointer);
    }

    public override int GetHashCode()
    {
      // Zero for a null pointer keeps hashing consistent with Equals.
      if (myElementPointer == null) return 0;
      return myElementPointer.GetHashCode();
    }

    public override string ToString()
    {
      var element = GetValidProjectElement();
      if (element != null) return "Envoy: " + element;
      // Falls back to cached presentation so a vanished element still prints its last known text.
      return "INVALID: " + PresentableItemDumper.PresentableItemToString(myCache);
    }
  }
}
