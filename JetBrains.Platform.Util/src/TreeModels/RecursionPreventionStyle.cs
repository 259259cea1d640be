namespace JetBrains.TreeModels
{
  /// <summary>
  /// What a <see cref="TreeDemandModel"/> does with a child that already stands on the path to the root: None lets it expand again;
  /// StopOnOccurence adds it once more as a node marked <see cref="TreeModelNodeModifiers.Recursive"/> that never expands.
  /// </summary>
  public enum RecursionPreventionStyle
  {
    None,
    StopOnOccurence,
  }
}
