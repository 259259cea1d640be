/*
 * Resolves a type to an object descriptor, which may be null, either dynamically or on behalf of a
 * given dependee.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.Components
{
  public interface IComponentContainer
  {
    [CanBeNull]
    IObjectDescriptor ResolveDynamic(Type type);
    [CanBeNull]
    IObjectDescriptor Resolve(Type type, [NotNull] IComponentDescriptor dependee);
  }
}
