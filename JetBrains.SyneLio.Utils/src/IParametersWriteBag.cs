namespace JetBrains.SyneLio.Utils
{
  public interface IParametersWriteBag
  {
    /// <summary>
    /// Sets the parameter of type T, in place of the one set before.
    /// </summary>
    void SetExtraParameter<T>(T value);
  }
}
