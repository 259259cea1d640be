/*
 * Two-way conversion between objects and strings; ToString requires a non-null value.
 */
using JetBrains.Annotations;
namespace JetBrains.UI.Avalon
{
  public interface IStringConverter
  {
    string ToString([NotNull] object value);
    object FromString(string value);
  }
}
