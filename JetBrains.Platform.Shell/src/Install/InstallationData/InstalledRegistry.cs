using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Install.InstallationData;
using JetBrains.Util;

#pragma warning disable 1591
// ReSharper disable RedundantNameQualifier

namespace JetBrains.Application.Install.InstallationData
{
  public class InstalledRegistry
  {
    #region Fields

    /// <summary>
    /// Both lists are created once and exposed directly, so callers add or remove through the Keys
    /// and Values properties.
    /// </summary>
    [NotNull] private readonly IList<InstalledRegistryKey> myKeys = new List<InstalledRegistryKey>();
    [NotNull] private readonly IList<InstalledRegistryValue> myValues = new List<InstalledRegistryValue>();

    #endregion

    #region Members

    public InstalledRegistry()
    {
    } // ctor

    public InstalledRegistry(
      [CanBeNull] IEnumerable<InstalledRegistryKey> keys,
      [CanBeNull] IEnumerable<InstalledRegistryValue> values)
    {
      // A null argument counts as an empty sequence.
      Keys.AddRange(keys ?? EmptyArray<InstalledRegistryKey>.Instance);
      Values.AddRange(values ?? EmptyArray<InstalledRegistryValue>.Instance);
    } // ctor

    /// <summary>
    /// Registry keys which must be created during installation.
    /// </summary>
    [NotNull]
    public IList<InstalledRegistryKey> Keys { get { return myKeys; } }

    /// <summary>
    /// Registry values which must be created during installation.
    /// </summary>
    [NotNull]
    public IList<InstalledRegistryValue> Values { get { return myValues; } }

    /// <summary>
    /// Checks the installation data for correctness. 
    /// </summary>
    /// <exception cref="InvalidOperationException">Incorrect installation data.</exception>
    public void AssertValid()
    {
      Keys.ForEach(key => key.AssertValid());
      Values.ForEach(value => value.AssertValid());
    }

    /// <summary>
    /// Concatenates the <see cref="InstallationData"/> with data <paramref name="addon"/>.
    /// </summary>
    /// <param name="addon">Data to merge with.</param>
    public void MergeWith([NotNull] InstalledRegistry addon)
    {
      if (addon == null) throw new ArgumentNullException("addon");
      // Merging only appends, so duplicates can build up until RemoveDuplicates is called.
      Keys.AddRange(addon.Keys);
      Values.AddRange(addon.Values);
    } // MergeWith

    public void RemoveDuplicates()
    {
      // The lists are copied before clearing because they are refilled from their own contents.
      var keys = Keys.ToArray();
      var values = Values.ToArray();
      Keys.Clear();
      Values.Clear();
      // After this, entries are both sorted and unique. Both rely on the entry types' own ordering
      // and equality.
      Keys.AddRange(keys.OrderBy(key => key).Distinct());
      Values.AddRange(values.OrderBy(value => value).Distinct());
    }

    public InstallationData ToInstallationData()
    {
      // The new data is built from this object, so later edits here may show through.
      return new InstallationData(this);
    }

    #endregion
  } // class InstalledRegistry
}
