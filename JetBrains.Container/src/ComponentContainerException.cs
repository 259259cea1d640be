using System;

namespace JetBrains.Container
{
  ///<summary>
  /// This exeption is thrown when any problem occurres in ComponentsContainer
  ///</summary>
  public class ComponentContainerException : Exception
  {
    public ComponentContainerException(string message) : base(message)
    {
    }

    public ComponentContainerException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
