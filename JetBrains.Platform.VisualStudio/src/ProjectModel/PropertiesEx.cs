using System;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Extension methods for <see cref="Properties"/>
  /// </summary>
  public static class PropertiesEx
  {
    /// <summary>
    /// Searches for property with name <paramref name="propertyName"/>. First Uses <see cref="Properties.Item"/> to speedup search.
    /// In case of an exception method iterates through the collection
    /// </summary>
    [CanBeNull]
    public static Property TryGetProperty([NotNull] this Properties properties, string propertyName)
    {
      try
      {
        return properties.Item(propertyName);
      }
      catch (Exception collectionEx)
      {
        // Item is tried first for speed; if it throws for any reason, fall back to a linear scan
        // by exact, case-sensitive name.
        Logger.DropException(collectionEx);

        foreach (Property p in new SafeEnumerable<Property>(properties))
          try
          {
            if (propertyName.Equals(p.Name))
            {
              return p;
            }
          }
          catch (Exception ex)
          {
            Logger.DropException(ex);
          }
      }

      return null;
    }

    [NotNull]
    public static Property GetPropertyUnsafe([NotNull] this Properties properties, string propertyName)
    {
      // Throws InvalidOperationException when neither the direct lookup nor the scan finds the
      // name.
      var result = properties.TryGetProperty(propertyName);
      if (result != null) return result;

      throw new InvalidOperationException(string.Format("Property '{0}' not found in the collection", propertyName));
    }    
  }
}
