namespace JetBrains.Application.DataContext
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.DataFlow;

  /// <summary>
  /// Wraps a DataContext constant (<see cref="IDataConstant"/>) into a DataFlow property ID (<see cref="PropertyId"/>).
  /// </summary>
  public class DataConstantPropertyId<T> : PropertyId<T> where T : class
  {
    /// <summary>
    /// Backing store of <see cref="DataConstant"/>.
    /// </summary>
    [NotNull] readonly DataConstant<T> myDataConstant;

    /// <summary>
    /// .ctor
    /// </summary>
    /// <param name="dataconstant">The DataContext constant (<see cref="IDataConstant"/>) to wrap.</param>
    public DataConstantPropertyId([NotNull] DataConstant<T> dataconstant)
      : base(string.Concat("DataConstant::", dataconstant.Id))
    {
      if (dataconstant == null) throw new ArgumentNullException("dataconstant");

      myDataConstant = dataconstant;
    }

    /// <summary>
    /// The DataContext constant (<see cref="IDataConstant"/>) that this DataFlow property ID (<see cref="PropertyId"/>) wraps.
    /// </summary>
    [NotNull]
    public DataConstant<T> DataConstant
    {
      get { return myDataConstant; }
    }

    /// <summary>
    /// Implicit conversion from <see cref="DataConstant{T}"/> to <see cref="DataConstantPropertyId{T}"/>.
    /// </summary>
    /// <returns><see cref="DataConstantPropertyId{T}"/>.</returns>
    public static implicit operator DataConstantPropertyId<T>([NotNull] DataConstant<T> dataconstant)
    {
      if (dataconstant == null) throw new ArgumentNullException("dataconstant");
      // Converting the same constant twice gives two separate wrapper instances around one
      // DataConstant.
      return new DataConstantPropertyId<T>(dataconstant);
    }

    /// <summary>
    /// Implicit conversion from <see cref="DataConstantPropertyId{T}"/> to <see cref="DataConstant{T}"/>.
    /// </summary>
    /// <returns><see cref="DataConstant{T}"/>.</returns>
    public static implicit operator DataConstant<T>([NotNull] DataConstantPropertyId<T> propertyid)
    {
      if (propertyid == null) throw new ArgumentNullException("propertyid");
      // The round trip returns the wrapped instance itself, so reference comparisons against the
      // original constant still hold.
      return propertyid.DataConstant;
    }
  }
}
