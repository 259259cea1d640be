/*
 * Reports the host's culture as the current UI culture; derived classes may override the property.
 */
using System.Globalization;
using JetBrains.Annotations;

namespace JetBrains.Application
{
  [ShellComponent]
  public class HostCulture
  {
    [NotNull]
    public virtual CultureInfo Culture
    {
      get
      {
        return CultureInfo.CurrentUICulture;
      }
    }
  }
}
