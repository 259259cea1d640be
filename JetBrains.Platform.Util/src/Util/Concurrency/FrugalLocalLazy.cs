using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Extension;

namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// Implements the lazy initlization pattern where the value is created on first use.
  /// <remarks>
  /// Be sure you know what you're doing and why.
  /// <note>
  /// The MSDN recommends you design your values to work with default
  /// (typically null) values, making this type unnecessary in
  /// many places.
  /// </note>
  /// </remarks>
  /// </summary>
  /// <typeparam name="T">
  /// The enclosed type to initialize lazily during each use;
  /// must be a class type, include a default constructor, and
  /// be usable by Activator.CreateInstance.
  /// </typeparam>
  public struct
    FrugalLocalLazy<T> where T : class, new()
  {
    #region Public members

    /// <summary>
    /// Gets whether the value has already been created.
    /// </summary>
    public bool IsValueCreated
    {
      get { return MyValue != null; }
    }

    /// <summary>
    /// Gets the value, creating it on first access.
    /// </summary>
    /// <returns>The value contained by this instance.</returns>
    public T GetValue()
    {
      // The value is created on first access and then cached. Because this is a struct, a copy
      // made before first access creates its own value.
      return MyValue ?? (MyValue = CreateValue());
    }

    private static T CreateValue()
    {
      try
      {
        return new T();
      }
      catch (MissingMethodException)
      {
        // A missing constructor is reported as MissingMemberException, which names the type.
        throw new MissingMemberException(string.Format("The lazily-initialized type {0} does not have a public, parameterless constructor.",
                                                       typeof(T).QuoteIfNeeded()));
      }
    }

    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
    public override string ToString()
    {
      // ToString never creates the value.
      return IsValueCreated ? GetValue().ToString() : "Value is not created";
    }

    #endregion

    #region Non-public members

    // ReSharper disable MemberCanBePrivate.Local
    private T MyValue;
    // ReSharper restore MemberCanBePrivate.Local

    #endregion
  }
}
