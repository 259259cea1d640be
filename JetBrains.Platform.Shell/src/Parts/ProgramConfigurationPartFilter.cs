/*
 * Filters a parts catalogue down to the parts whose Component attributes allow the program
 * configuration given at construction. Supported inspects each ComponentAttribute's
 * ProgramConfigurations value. GetParts applies that check lazily and turns any exception from it
 * into a logged rejection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class ProgramConfigurationPartFilter : IPartsCatalogueFilter
  {
    private readonly ProgramConfigurations myProgramConfigurations;

    public ProgramConfigurationPartFilter(ProgramConfigurations programConfigurations)
    {
      myProgramConfigurations = programConfigurations;
    }

    protected virtual bool Supported(PartCatalogueType part)
    {
      if (part == null)
        throw new ArgumentNullException("part");

      var attributes = part.GetAttributes<ComponentAttribute>();

      var DETECTED_PROGRAM_CONFIGURATIONS = new HashSet<ProgramConfigurations>(); // For assert purpose only. Expected have only one value.

      foreach (var attribute in attributes)
      {
        ProgramConfigurations config;
        // Attributes with no ProgramConfigurations value, or with ALL, place no restriction on the
        // part.
        if (attribute.TryGetProperty<ComponentAttribute, ProgramConfigurations>(_ => _.ProgramConfigurations, out config) && config != ProgramConfigurations.ALL )
        {
          // The values are tested as bit flags, so any shared bit passes: a part whose value
          // includes TEST is kept by a filter built for TEST.
          if ((config & myProgramConfigurations) == 0)
            return false;
          if (DETECTED_PROGRAM_CONFIGURATIONS.Count > 0 && DETECTED_PROGRAM_CONFIGURATIONS.Add(config))
            throw new InvalidOperationException("Component's {0} attributes doesn't agree on program configurations");
        }
      }

      return true;
    }

    public IEnumerable<PartCatalogueType> GetParts(IPartsCatalogue catalogue)
    {
      return GetParts(catalogue.GetParts());
    }

    public IEnumerable<PartCatalogueType> GetParts(IEnumerable<PartCatalogueType> parts)
    {
      // Where is lazy, so Supported runs as the result is enumerated. A part whose check throws is
      // logged and left out instead of failing the whole enumeration.
      return parts.Where(type =>
      {
        try
        {
          return Supported(type);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
          return false;
        }
      });
    }
  }
}
