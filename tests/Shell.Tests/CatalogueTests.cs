/*
 * Reads the part metadata of the shell assembly in the test's base directory and checks that
 * InternetSettings reports exactly one SettingsKeyAttribute, even though an earlier part names it
 * as a parent key.
 */
using System.Linq;
using JetBrains.Application.Communication;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings;
using JetBrains.Util;
using Xunit;

namespace Shell.Tests
{
  public class CatalogueTests
  {
    [Fact]
    public void APartNamedEarlierInAnotherPartsAttributeKeepsItsOwnAttributes()
    {
      var shell = new FileSystemPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "JetBrains.Platform.Shell.dll"));
      var catalogue = new MetadataPartsCatalogue(new[] {shell}, new FlyweightPartFactory());

      // WebProxySettings comes first in the assembly and names InternetSettings as its parent key.
      var internet = catalogue.GetParts().Single(part => part.FullName == typeof(InternetSettings).FullName);
      // Single fails when the parent reference adds a second copy of the attribute, and also when
      // there is none.
      Assert.Single(internet.GetAttributes(typeof(SettingsKeyAttribute)));
    }
  }
}
