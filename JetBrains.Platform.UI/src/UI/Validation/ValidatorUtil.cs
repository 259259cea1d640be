/*
 * Resolves a validator host to an IDataContext: the host itself if it is one, else a provider's
 * DataContext, else null.
 */
using JetBrains.Application.DataContext;
using JetBrains.CommonControls.Validation;

namespace JetBrains.UI.Validation
{
  public static class ValidatorUtil
  {
    public static IDataContext GetDataContext(object host)
    {
      var dataContext = host as IDataContext;
      if (dataContext != null) return dataContext;

      var provider = host as IDataContextProvider;
      // IDataContext is checked first, so an object that is both is returned as itself.
      if (provider != null) return provider.DataContext;

      return null;
    }
  }
}
