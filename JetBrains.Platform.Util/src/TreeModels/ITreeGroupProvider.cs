namespace JetBrains.TreeModels {
  /// <summary>
  /// One grouping level of a <see cref="TreeGroupModel{TItem}"/>: the group object an item falls under at this level. Null skips the level;
  /// a collection puts the item under each of its groups; a <see cref="CascadeGroup"/> nests several levels.
  /// </summary>
  public interface ITreeGroupProvider<T> {
    object ExtractGroupObject(T item);
  }
}
