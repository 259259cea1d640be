/*
 * Copies an EnvDTE Properties collection into a name-keyed dictionary once, at construction, so
 * later lookups never enumerate the COM collection again.
 */
using System.Collections.Generic;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Adapts VS <see cref="Properties"/> collection to a lookup of properties by name.
  /// </summary>
  public class PropertiesDictionary
  {
    private readonly Dictionary<string, Property> myProperties;

    public PropertiesDictionary([CanBeNull] Properties properties)
    {
      // A null collection gives an empty lookup, so every TryGetProperty returns null.
      if (properties == null)
      {
        myProperties = new Dictionary<string, Property>();
        return;
      }

      myProperties = new Dictionary<string, Property>(properties.Count);
      // Properties whose name throws or is empty are skipped; for a duplicated name the first
      // property wins and the rest are logged.
      foreach (Property property in new SafeEnumerable<Property>(properties))
      {
        string propertyName = null;
        try
        {
          propertyName = property.Name;
        }
        catch (System.Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }

        if (string.IsNullOrEmpty(propertyName))
          continue;

        if (myProperties.ContainsKey(propertyName))
        {
          Logger.LogMessage("Duplicated property '{0}", propertyName);
          continue;
        }

        myProperties.Add(propertyName, property);
      }
    }

    [CanBeNull]
    public Property TryGetProperty(string propertyName)
    {
      // Keys use the default ordinal, case-sensitive comparison, so names must match exactly.
      Property result;
      if (myProperties.TryGetValue(propertyName, out result))
        return result;

      return null;
    }

    /// <summary>
    /// Same lookup as TryGetProperty but throws InvalidOperationException when the name is missing.
    /// </summary>
    [NotNull]
    public Property GetPropertyUnsafe(string propertyName)
    {
      Property result;
      if (myProperties.TryGetValue(propertyName, out result))
        return result;

      throw new System.InvalidOperationException(string.Format("Property '{0}' not found in the collection", propertyName));
    }
  }
}
