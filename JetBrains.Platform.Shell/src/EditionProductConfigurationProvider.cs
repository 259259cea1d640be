/*
 * Supplies the program configuration names of the product's default edition, taken from the
 * product's assembly description.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.Application
{
  [EnvironmentComponent(Sharing.Product)]
  public class EditionProductConfigurationProvider : IProductConfigurationsProvider
  {
    protected readonly IApplicationDescriptor myProduct;
    public EditionProductConfigurationProvider([NotNull] IApplicationDescriptor product)
    {
      if(product == null) throw new ArgumentNullException("product");
      myProduct = product;
    }
    protected string[] GetConfigurationsByEdition([CanBeNull] ProductEdition edition)
    {
      // A null edition falls back to the default edition declared in the assemblies description;
      // Configurations always passes null here.
      edition = edition ?? myProduct.AllAssembliesXml.DefaultProductEdition;
      // Errors mapping the edition are thrown, not ignored; each resulting configuration is
      // reduced to its string value.
      return myProduct.AllAssembliesXml.ProductEditionToAssemblyConfigurations(edition, OnError.Throw)
        .Select(cnf => cnf.Value)
        .ToArray();
    }
    public virtual string[] Configurations
    {
      get { return GetConfigurationsByEdition(null); }
    }
  }
}
