/*
 * Declares typed data-context keys under which Progression graph objects, source locations and
 * graph node data are passed around, each as an array.
 */
using JetBrains.Application.DataContext;
using Microsoft.VisualStudio.GraphModel;

namespace JetBrains.VsIntegration.DevEleven.Progression
{
  public static class DataConstants
  {
    /// <summary>
    /// Each key's string name matches its field name, and the generic argument fixes the array type
    /// that a lookup with that key yields.
    /// </summary>
    public static readonly DataConstant<GraphObject[]> RAW_GRAPH_OBJECTS = new DataConstant<GraphObject[]>("RAW_GRAPH_OBJECTS");
    public static readonly DataConstant<ProgressionSourceLocation[]> SOURCE_LOCATIONS = new DataConstant<ProgressionSourceLocation[]>("SOURCE_LOCATIONS");
    public static readonly DataConstant<ProgressionGraphNodeData[]> GRAPH_NODES_DATA = new DataConstant<ProgressionGraphNodeData[]>("GRAPH_NODES_DATA");
  }
}
