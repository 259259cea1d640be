/*
 * Declares an extension that takes a component descriptor and an exception, reading the
 * descriptor's State.
 */
namespace JetBrains.Application.Components
{
  internal static class ComponentDescriptor
  {
    public static void AddExceptionData(this IComponentDescriptor descriptor, System.Exception ex)
    {
      var state = descriptor.State;
    }
  }
}
