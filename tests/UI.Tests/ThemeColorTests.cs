/*
 * Checks that every public static ThemeColor field prints its own field name through ToString.
 */
using System.Linq;
using System.Reflection;
using JetBrains.UI.Components.Theming;
using Xunit;

namespace UI.Tests
{
  public class ThemeColorTests
  {
    [Fact]
    public void EachColourIsNamedAfterItsField()
    {
      var fields = typeof(ThemeColor).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(ThemeColor));
      // A failure lists the mismatched field names.
      Assert.Empty(fields.Where(f => f.GetValue(null).ToString() != f.Name).Select(f => f.Name));
    }
  }
}
