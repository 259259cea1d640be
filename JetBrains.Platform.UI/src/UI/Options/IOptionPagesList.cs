using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  public interface IOptionPagesList
  {
    /// <summary>
    /// Gets currently registered pages
    /// </summary>
    /// <returns>pages</returns>
    /// <remarks>May return equal <see cref="OptionsPageEntity"/> instances</remarks>
    [NotNull]
    ICollection<OptionsPageEntity> GetOptionPages();

    /// <summary>
    /// Adds page to current registered pages
    /// </summary>
    /// <param name="lifetime">entry lifetime</param>
    /// <param name="typePage">page type</param>
    /// <param name="attribute">options page description</param>
    void AddOptionsPage([NotNull] Lifetime lifetime, [NotNull] Type typePage, [NotNull] OptionsPageAttribute attribute);
  }
}
