/*
 * Represents a product edition name validated against the ProductEditions list of an
 * AllAssembliesXml, with the universal value allowed. It resolves its description and display name
 * from that list and reads or writes the chosen edition as a registry string value under a
 * caller-supplied key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using JetBrains.Annotations;
using JetBrains.Build.AllAssemblies;
using JetBrains.Util;
using JetBrains.Util.Interop;
using System.Linq;

namespace JetBrains.Application
{
  public class ProductEdition : KnownValue
  {
    /// <summary>
    /// Registry value name read under the caller's key on load and written under it on save.
    /// </summary>
    private const string ProductEditionRegistryValue = @"Product Edition";

    /// <summary>
    /// Initializes a new instance of the <see cref="ProductEdition"/> class.
    /// </summary>
    /// <param name="value">The product edition.</param>
    /// <param name="allassembliesxml">The host.</param>
    public ProductEdition(string value, AllAssembliesXml allassembliesxml)
      : base(value, allassembliesxml, true)
    {
    }

    /// <summary>
    /// Gets the description of the product edition.
    /// </summary>
    /// <value>The description of the product edition.</value>
    [NotNull]
    public string Description
    {
      get
      {
        // Looks up the entry whose name equals Value. This Single overload throws with the first
        // message when nothing matches and with the second when several entries do; DisplayName
        // repeats the same lookup.
        return
          myAllAssembliesXml.ProductEditions
            .Where(ped => ped.Name == Value)
            .Select(ped => ped.Description)
            .Single(
            "Could not find the product edition by its name {0}.".FormatEx(Value),
            "Ambiguous product edition with name {0}.".FormatEx(Value));
      }
    }

    [NotNull]
    public string DisplayName
    {
      get
      {
        return
          myAllAssembliesXml.ProductEditions.Where(ped => ped.Name == Value)
            .Select(ped => ped.DisplayName)
            .Single(
            "Could not find the product edition by its name {0}.".FormatEx(Value),
            "Ambiguous product edition with name {0}.".FormatEx(Value));
      }
    }
    /// <summary>
    /// Loads the product edition from the registry.
    /// </summary>
    /// <returns>The product edition stored in the registry.</returns>
    [NotNull]
    public static ProductEdition RegistryLoadProductEdition([NotNull] string sKey, [NotNull] AllAssembliesXml allassemblies)
    {
      if (sKey == null)
        throw new ArgumentNullException("sKey");

      if (allassemblies == null)
        throw new ArgumentNullException("allassemblies");

      var defaultEdition = allassemblies.DefaultProductEdition;
      // A universal default edition is returned without touching the registry.
      if (defaultEdition.IsUniversal) return defaultEdition;

      // The current-user hive is read before the local-machine hive, and the first non-null value
      // wins. An empty string in the user hive therefore stops the search, and the check below
      // then returns the default.
      string edname = new[] { Registry.CurrentUser, Registry.LocalMachine }
        .Select(root => RegistryEx.InWin32(root).GetStringValue(sKey, ProductEditionRegistryValue, OnError.LogExceptionSilently))
        .FirstOrDefault(value => value != null);

      if (StringUtil.IsEmpty(edname))
        return defaultEdition;

      // Preset to the default, so the default is returned if parsing does not complete the
      // assignment.
      ProductEdition edition = defaultEdition;
      Logger.CatchSilent(() => edition = allassemblies.ParseProductEdition(edname));
      return edition;
    }

    /// <summary>
    /// Saves the product edition to the registry.
    /// </summary>
    public void RegistrySaveProductEdition([NotNull] string sKey)
    {
      if (sKey == null)
        throw new ArgumentNullException("sKey");

      // Writes only to the current-user hive, which the loader reads first, so a saved edition
      // takes precedence over a machine-wide value.
      RegistryEx.InWin32(Registry.CurrentUser)
        .SetStringValue(sKey, ProductEditionRegistryValue, Value, OnError.LogExceptionSilently);
    }

    protected override ICollection<KnownValueXml> GetKnownValuesCollection()
    {
      return myAllAssembliesXml.ProductEditions;
    }

    public override bool IsUniversalAllowed
    {
      get { return true; }
    }
  }
}
