using System;
using JetBrains.Annotations;

namespace JetBrains.Annotations
{
  /// <summary>
  /// Inherited so overrides of a marked method or property keep the marker.
  /// </summary>
  [AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Property, Inherited=true)]
  public class AspDataFieldsAttribute : System.Attribute
  {
    public AspDataFieldsAttribute() {} 
  }

  /// <summary>
  /// Class, method, field, property is thread safe and can be used in any threads
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field,
                  AllowMultiple = false, Inherited = false)]
  public sealed class ThreadSafeAttribute : Attribute
  {
  }

  /// <summary>
  /// Class, method, field, property is thread unsafe and should be used only in main thread
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field,
                  AllowMultiple = false, Inherited = false)]
  public sealed class ThreadUnsafeAttribute : Attribute
  {
  }

  /// <summary>
  /// Class, field, property value is immutable
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field,
                  AllowMultiple = false, Inherited = false)]
  public sealed class ImmutableAttribute : Attribute
  {
  }

  /// <summary>
  /// Method, property result is thread-safe even if declared target thread-unsafe
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
  public sealed class ReturnsThreadSafeAttribute : Attribute
  {
  }
}
