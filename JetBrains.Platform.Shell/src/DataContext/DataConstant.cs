namespace JetBrains.Application.DataContext
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.DataFlow;

  /// <summary>
  /// Constant token that identifies a specific piece of data.
  /// </summary>
  public sealed class DataConstant<T> : IDataConstant
    where T : class
  {
    /// <summary>
    /// String ID, between this and <see cref="Type"/> uniquely identifies this <see cref="DataConstant{T}"/>.
    /// </summary>
    [NotNull]
    readonly string myId;

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="id">String ID, between this and <see cref="Type"/> uniquely identifies this <see cref="DataConstant{T}"/>.</param>
    /// <exception cref="System.ArgumentNullException">If <paramref name="id"/> is <see langword="null" />.</exception>
    /// <exception cref="System.ArgumentException">If <paramref name="id"/> is <see cref="string.Empty"/>.</exception>
    public DataConstant([NotNull] string id)
    {
      // Null and empty IDs are rejected, so every constant has a non-empty Id. The property ID
      // name and the trace output are both built from it.
      if (id == null)
        throw new ArgumentNullException("id");
      if (id.Length == 0)
        throw new ArgumentException("The ID must not be empty.", "id");

      myId = id;
    }

    /// <summary>
    /// <see cref="IDataConstant.Id"/>
    /// </summary>
    public string Id
    {
      get { return myId; }
    }

    /// <summary>
    /// .ToString()
    /// </summary>
    /// <returns><see cref="Id"/></returns>
    public override string ToString()
    {
      return Id;
    }

    /// <summary>
    /// Implicit conversion from <see cref="DataConstant{T}"/> to <see cref="PropertyId{T}"/>.
    /// </summary>
    /// <returns><see cref="DataConstantPropertyId{T}"/>.</returns>
    public static implicit operator PropertyId<T>([NotNull] DataConstant<T> dataconstant)
    {
      // Each conversion builds a new wrapper whose name is "DataConstant::" plus the Id. For
      // example, ScreenPoint becomes "DataConstant::ScreenPoint".
      if (dataconstant == null) throw new ArgumentNullException("dataconstant");
      return new DataConstantPropertyId<T>(dataconstant);
    }

    /// <summary>
    /// <see cref="IDataConstant.Type"/>
    /// </summary>
    public Type Type
    {
      // The type comes from the generic argument. Constants sharing an Id but with different T
      // therefore report different types.
      get { return typeof(T); }
    }
  }
}
