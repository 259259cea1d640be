/*
 * Holds a product name and a version normalized to four numeric fields.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application
{
  public class ProductNameAndVersion : IProductNameAndVersion
  {
    private readonly Version myProductVersion4;
    private readonly string myProductName;


    public ProductNameAndVersion([NotNull] string productName, [NotNull] Version versionProduct)
    {
      // An empty name is rejected as well as a null one, both with ArgumentNullException.
      if (StringUtil.IsEmpty(productName)) throw new ArgumentNullException("productName");
      if (versionProduct == null) throw new ArgumentNullException("versionProduct");

      myProductName = productName;
      myProductVersion4 = new Version(Math.Max(versionProduct.Major, 0), Math.Max(versionProduct.Minor, 0),
                                      Math.Max(versionProduct.Build, 0), Math.Max(versionProduct.Revision, 0));
    }

    #region IProductNameAndVersion Members

    string IProductNameAndVersion.ProductName
    {
      get { return myProductName; }
    }

    Version IProductNameAndVersion.ProductVersion
    {
      get { return myProductVersion4; }
    }

    #endregion
  }
}
