using System;
using JetBrains.Annotations;

namespace JetBrains.Application
{
  /// <summary>
  /// The name and the version a product is known by.
  /// </summary>
  public interface IProductNameAndVersion
  {
    [NotNull] string ProductName { get; }
    [NotNull] Version ProductVersion { get; }
  }
}
