/*
 * Registers data rules that turn the Visual Studio 11 shell's current selection into graph data,
 * but only on build 50407 or later. Selected shell objects become raw GraphObject arrays, taken
 * either from ISelectedGraphNode items or from DynamicProperties items. Two further rules read
 * those raw objects back from the data context and build source locations and node descriptions
 * (assembly, namespace, type, member, on-screen bounds). A popup rule uses the first node's bounds
 * when the active frame is the dependency graph window. The graph properties used to read values
 * are created once, in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.GraphModel.CodeSchema;
using Microsoft.VisualStudio.GraphModel.Schemas;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.DevEleven.Progression
{
  using System.Windows.Media;

  [ShellComponent]
  public class ProgressionDataRules
  {
    private readonly IMainWindow myMainWindow;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    /// <summary>
    /// Cached popup context for the dependency graph window. It is created on the first request,
    /// using that request's node position. Every later request returns the same instance.
    /// </summary>
    private DependencyGraphWindowContext myDependencyGraphExplorerContext;

    private readonly Lifetime myLifetime;

    /// <summary>
    /// These keys are set only in the static constructor and passed to GraphObject.GetValue. They
    /// are never attached to a live graph.
    /// </summary>
    private static readonly GraphProperty ourGeometryProperty;
    private static readonly GraphProperty ourIdProperty;
    private static readonly GraphProperty ourSourceLocation;

    #region Implementation

    public ProgressionDataRules(Lifetime lifetime, IActionManager actionman, IVsMonitorSelection vsMonitorSelection, IThreading threading,
      IVsEnvironmentInformation vsInfo, IMainWindow mainWindow, WindowsMessageHookManager windowsMessageHookManager)
    {
      myMainWindow = mainWindow;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myLifetime = lifetime;
      var vsVersion = vsInfo.VsVersion4;

      // For any other version the constructor returns before any rule is registered, so no rule in
      // this class ever answers. Only the three fields above are set. For example, 11.0.50727
      // passes, while 11.0.50214 or 10.0.40219 returns here.
      if (vsVersion.Major != 11 || vsVersion.Build < 50407)
        return;
      
      // rules for progression
      actionman.DataContexts.RegisterDataRule(
        lifetime,
        new AmbientSelectionMainThreadDataRule<GraphObject[]>(
          "GetGraphObjectsSelectedGraphNode",
          DataConstants.RAW_GRAPH_OBJECTS,
          threading,
          _ => GetGraphObjectsSelectedGraphNode(vsMonitorSelection)));
      // This rule supplies the same RAW_GRAPH_OBJECTS constant as the one above. One works from
      // selected graph nodes and the other from dynamic-property objects.
      actionman.DataContexts.RegisterDataRule(
        lifetime,
        new AmbientSelectionMainThreadDataRule<GraphObject[]>(
          "GetGraphObjectsDynamicProperties",
          DataConstants.RAW_GRAPH_OBJECTS,
          threading,
          _ => GetGraphObjectsDynamicProperties(vsMonitorSelection)));

      // GetTypeMembersDataFromSourceLocation reads RAW_GRAPH_OBJECTS from the context, so it
      // relies on the two rules above.
      actionman.DataContexts.RegisterDataRule(
        lifetime,
        new AmbientSelectionMainThreadDataRule<ProgressionSourceLocation[]>(
          "TypeMemberDataFromSourceLocation",
          DataConstants.SOURCE_LOCATIONS,
          threading,
          GetTypeMembersDataFromSourceLocation));

      // Builds GRAPH_NODES_DATA from RAW_GRAPH_OBJECTS. The popup rule below reads that data to
      // place its popup.
      actionman.DataContexts.RegisterDataRule(
        lifetime,
        new AmbientSelectionMainThreadDataRule<ProgressionGraphNodeData[]>(
          "TypeMemberDataFromId",
          DataConstants.GRAPH_NODES_DATA,
          threading,
          GetTypeMembersDataFromId));

      // This is a plain DataRule, not an ambient main-thread rule. It resolves the popup context
      // through PopupWindowContextFromShell.
      actionman.DataContexts.RegisterDataRule(lifetime, new DataRule<PopupWindowContextSource>("PopupWindowContextFromDependencyGraph", JetBrains.UI.DataConstants.PopupWindowContextSource,
                                              context => TryGetPopupWindowContextSource(actionman, vsMonitorSelection, context)));
    }

    /// <summary>
    /// Returns null when no window frame is selected or the frame is not the dependency graph
    /// window. Otherwise it wraps the cached context in a source whose factory ignores the lifetime
    /// it receives.
    /// </summary>
    private PopupWindowContextSource TryGetPopupWindowContextSource(IActionManager actionman,
                                                                    IVsMonitorSelection vsMonitorSelection,
                                                                    IDataContext context)
    {
      var frame = vsMonitorSelection.GetSelectedWindowFrame();
      if (frame.IsNull)
        return null;
      PopupWindowContext ctx = PopupWindowContextFromShell(context, frame, actionman);
      if (ctx == null)
        return null;
      return new PopupWindowContextSource(ltime => ctx);
    }

    #endregion

    #region Progressoin Windows

    /// <summary>
    /// Compared with the selected frame's window object kind to recognise the dependency graph
    /// window.
    /// </summary>
    public static readonly Guid DependencyGraphExplorerGuid = new Guid("{295A0962-5A59-4F4F-9E12-6BC670C15C3B}");

    #endregion

    #region VS Data rules

    /// <summary>
    /// Builds the three property keys on a stub schema, setting each key's default metadata.
    /// Geometry defaults to Rect.Empty and is marked serializable.
    /// </summary>
    static ProgressionDataRules()
    {
      var dumGraphSchema = new GraphSchema("ReSharper_stub_schema");
      var graphPropCollection = new GraphPropertyCollection(dumGraphSchema);
      ourGeometryProperty = graphPropCollection.AddNewProperty(
        "Geometry", typeof(Geometry), () => new GraphMetadata(Rect.Empty, GraphMetadataOptions.Serializable));
      ourIdProperty = graphPropCollection.AddNewProperty(
        "Id", typeof(GraphNodeId), () => new GraphMetadata(GraphMetadataOptions.Default));
      ourSourceLocation = graphPropCollection.AddNewProperty(
      "SourceLocation", typeof(SourceLocation), () => new GraphMetadata(GraphMetadataOptions.Default));
    }

    /// <summary>
    /// Keeps the GraphObject of each DynamicProperties item and skips any other items. Returns null
    /// rather than an empty array when nothing matched.
    /// </summary>
    private GraphObject[] GetGraphObjectsDynamicProperties(IVsMonitorSelection vsMonitorSelection)
    {
      var selected = GetObjectsFromSelectionContainer(vsMonitorSelection);
      var graphObjects = new List<GraphObject>();
      foreach (var item in selected)
      {
        var properties = item as DynamicProperties;
        if (properties == null)
          continue;
        var obj = properties.GraphObject;
        if (obj != null)
          graphObjects.Add(obj);
      }
      if (!graphObjects.IsEmpty())
        return graphObjects.AsArray();
      return null;
    }

    /// <summary>
    /// Keeps the Node of each ISelectedGraphNode item and skips nulls. Returns null when no node
    /// was found.
    /// </summary>
    private GraphObject[] GetGraphObjectsSelectedGraphNode(IVsMonitorSelection vsMonitorSelection)
    {
      var selected = GetObjectsFromSelectionContainer(vsMonitorSelection);
      var graphObjects = new List<GraphObject>();
      foreach (var item in selected)
      {
        var nodes = item as ISelectedGraphNode;
        if (nodes == null)
          continue;
        var gnode = nodes.Node;
        if (gnode != null)
          graphObjects.Add(gnode);
      }
      if (!graphObjects.IsEmpty())
        return graphObjects.AsArray();
      return null;
    }

    /// <summary>
    /// Returns an empty array when no raw graph objects are available. Returns null when objects
    /// exist but none carries a SourceLocation.
    /// </summary>
    private static ProgressionSourceLocation[] GetTypeMembersDataFromSourceLocation(IDataContext context)
    {
      var graphObjects = context.GetData(DataConstants.RAW_GRAPH_OBJECTS);
      if (graphObjects == null)
        return EmptyArray<ProgressionSourceLocation>.Instance;
      var locations = new List<ProgressionSourceLocation>();
      foreach (var obj in graphObjects)
      {
        // read the source location from VS graph
        var value = obj.GetValue(ourSourceLocation);
        // The type test skips objects that lack the property or hold a value of another type.
        if (value is SourceLocation)
        {
          var loc = ((SourceLocation) value);
          // The file Uri becomes a local path. Line and character are copied from the start
          // position unchanged.
          var srcFile = loc.FileName.LocalPath;
          int line = loc.StartPosition.Line;
          int offset = loc.StartPosition.Character;
          var l = new ProgressionSourceLocation(srcFile, line, offset);
          locations.Add(l);
        }
      }
      if (!locations.IsEmpty())
        return locations.AsArray();
      return null;
    }

    /// <summary>
    /// Returns null both when no raw objects are available and when none has a GraphNodeId.
    /// </summary>
    private static ProgressionGraphNodeData[] GetTypeMembersDataFromId(IDataContext context)
    {
      var graphObjects = context.GetData(DataConstants.RAW_GRAPH_OBJECTS);
      if (graphObjects == null)
        return null;
      var nodes = new List<ProgressionGraphNodeData>();
      foreach (var obj in graphObjects)
      {
        var id = obj.GetValue(ourIdProperty) as GraphNodeId;
        if (id != null)
        {
          // the way the id works is possibly is some ((type,value))*
          String assemblyName = null;
          String nsName = null;
          String typeName = null;
          String methodName = null;

          // Each part is looked up as a nested id by its code-schema name. A missing part leaves
          // its name null, so a namespace-level node has null type and member.
          var assemblyId = id.GetNestedIdByName(CodeGraphNodeIdName.Assembly);
          if (assemblyId != null)
          {
            // The assembly part is used only when its value is a Uri. It is then reduced to its
            // local path.
            var nameAsUri = assemblyId.Value as Uri;
            if (nameAsUri != null)
              assemblyName = nameAsUri.LocalPath;
          }

          var nsId = id.GetNestedIdByName(CodeGraphNodeIdName.Namespace);
          if (nsId != null)
            nsName = nsId.Value as String;

          var typeId = id.GetNestedIdByName(CodeGraphNodeIdName.Type);
          if (typeId != null)
            typeName = typeId.Value as String;

          var methodId = id.GetNestedIdByName(CodeGraphNodeIdName.Member);
          if (methodId != null)
            methodName = methodId.Value as String;

          var nodeData = new ProgressionGraphNodeData(assemblyName, nsName, typeName, methodName);
          // Bounds are recorded only when the Geometry property holds a Geometry. The popup rule
          // later uses them for positioning.
          var geometry = obj.GetValue(ourGeometryProperty) as Geometry;
          if (geometry != null)
            nodeData.ContentBounds = geometry.Bounds;
          nodes.Add(nodeData);
        }

      }
      if (!nodes.IsEmpty())
        return nodes.AsArray();
      return null;
    }

    /// <summary>
    /// Queries the selected-object count first, then fetches exactly that many objects into a new
    /// array. Returns an empty array when there is no selection container.
    /// </summary>
    private Object[] GetObjectsFromSelectionContainer(IVsMonitorSelection vsMonitorSelection)
    {
      var selectionContainer = vsMonitorSelection.GetSelectionContainer();
      if (selectionContainer == null)
        return EmptyArray<object>.Instance;
      uint count;
      selectionContainer.CountObjects((uint) Microsoft.VisualStudio.Shell.Interop.Constants.GETOBJS_SELECTED, out count);
      var selected = new Object[count];
      selectionContainer.GetObjects(
        (uint) Microsoft.VisualStudio.Shell.Interop.Constants.GETOBJS_SELECTED,
        count,
        selected);
      return selected;
    }
    #endregion

    #region VS Services

    /// <summary>
    /// Returns null for any frame other than the dependency graph window.
    /// </summary>
    [CanBeNull]
    private PopupWindowContext PopupWindowContextFromShell(
      [NotNull] IDataContext context,
      [NotNull] IVsWindowFrame vsWindowFrame, [NotNull] IActionManager actionManager)
    {
      vsWindowFrame.AssertNotNull();
      var objectKind = vsWindowFrame.TryGetWindowObjectKind();
      if (objectKind == DependencyGraphExplorerGuid)
      {
        Point? position = null;
        // The popup is anchored at the top-left of the first node's bounds. For example, bounds at
        // x=100, y=40 with size 80×20 give the point (100, 40). The position stays null when there
        // is no node data or the first node has no bounds.
        var objects = context.GetData(DataConstants.GRAPH_NODES_DATA);
        if (objects != null)
        {
          var obj = objects.FirstOrDefault();
          if (obj != null && obj.ContentBounds.HasValue)
            position = obj.ContentBounds.Value.TopLeft;
        }
        // The position only matters on the first call. After that, the cached context is returned
        // even if a different node is selected.
        return myDependencyGraphExplorerContext
          ?? (myDependencyGraphExplorerContext = new DependencyGraphWindowContext(myLifetime, myMainWindow, myWindowsMessageHookManager, actionManager, position));
        
      }
      return null;
    }

    #endregion
  }

  /// <summary>
  /// Holds the name parts of a graph node id; any of the four may be null. ContentBounds is
  /// settable and is filled in after construction when the node has a geometry.
  /// </summary>
  public class ProgressionGraphNodeData
  {
    private readonly String myAssembly;
    private readonly String myNs;
    private readonly String myTypeElement;
    private readonly String myTypeMember;

    public ProgressionGraphNodeData([CanBeNull] String assembly, [CanBeNull] String ns, [CanBeNull] String typeElement, [CanBeNull] String typeMember)
    {
      myAssembly = assembly;
      myNs = ns;
      myTypeElement = typeElement;
      myTypeMember = typeMember;
    }

    [CanBeNull]
    public String TypeMember
    {
      get { return myTypeMember; }
    }

    [CanBeNull]
    public String TypeElement
    {
      get { return myTypeElement; }
    }

    [CanBeNull]
    public String Ns
    {
      get { return myNs; }
    }

    [CanBeNull]
    public String Assembly
    {
      get { return myAssembly; }
    }

    public Rect? ContentBounds { get; set; }

  }

  /// <summary>
  /// Holds a file path with the line and column taken from a graph object's source start position.
  /// </summary>
  public class ProgressionSourceLocation
  {
    private readonly String myLocation;
    private readonly int myLine;
    private readonly int myColumn;

    public ProgressionSourceLocation(string location, int line, int column)
    {
      myLocation = location;
      myLine = line;
      myColumn = column;
    }

    public int Column
    {
      get { return myColumn; }
    }

    public int Line
    {
      get { return myLine; }
    }

    public string Location
    {
      get { return myLocation; }
    }
  }
}
