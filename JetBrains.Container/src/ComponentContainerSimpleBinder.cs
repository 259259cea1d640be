/*
 * A binder whose component marker attribute is given at construction instead of being fixed by a
 * subclass.
 */
using System;

namespace JetBrains.Container
{
  public class ComponentContainerSimpleBinder : ComponentContainerAssemblyBinderBase
  {
    private readonly Type myAttribute;

    public ComponentContainerSimpleBinder(IComponentCollector container, Type attribute) : base(container)
    {
      myAttribute = attribute;
    }

    protected override Type AttributeType
    {
      get { return myAttribute; }
    }
  }
}
