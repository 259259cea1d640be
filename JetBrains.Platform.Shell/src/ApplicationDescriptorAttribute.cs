using System;
using JetBrains.Application;
using JetBrains.Annotations;

namespace JetBrains.Application
{
  /// <summary>
  /// Allows to specify the type that implements the <see cref="IApplicationDescriptor"/> interface in the current assembly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
  public class ApplicationDescriptorAttribute : Attribute
  {
    /// <summary>
    /// At most one of these per assembly, so this is the single descriptor type for that assembly.
    /// It is never null.
    /// </summary>
    [NotNull]
    private readonly Type myApplicationDescriptorType;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplicationDescriptorAttribute"/> class.
    /// </summary>
    /// <param name="productDescriptorType">Type of the shell descriptor.</param>
    public ApplicationDescriptorAttribute([NotNull] Type productDescriptorType)
    {
      // Only null is rejected here. Whether the type implements IApplicationDescriptor is not
      // checked in this constructor.
      if (productDescriptorType == null) 
        throw new ArgumentNullException("productDescriptorType");

      myApplicationDescriptorType = productDescriptorType;
    }

    /// <summary>
    /// Specifies the type that implements the <see cref="IApplicationDescriptor"/> interface in the current assembly.
    /// </summary>
    /// <value>The type that implements the <see cref="IApplicationDescriptor"/> interface in the current assembly.</value>
    [NotNull]
    public Type ApplicationDescriptorType
    {
      get { return myApplicationDescriptorType; }
    }
  }
}
