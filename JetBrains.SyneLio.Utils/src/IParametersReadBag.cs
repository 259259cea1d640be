namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// Extra parameters of a piece of work, one for each type.
  /// </summary>
  public interface IParametersReadBag
  {
    /// <summary>
    /// The parameter of that type; the type's default when none was set.
    /// </summary>
    T GetExtraParameter<T>();
  }
}
