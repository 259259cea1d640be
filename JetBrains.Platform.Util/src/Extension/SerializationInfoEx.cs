using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace JetBrains.Extension
{
  /// <summary>
  /// Содержит расширения для <see cref="SerializationInfo"/>
  /// </summary>
  public static class SerializationInfoEx
  {
    /// <summary>
    /// Читает значение параметра типа <typeparamref name="TValue"/> из сериализуемого объекта
    /// </summary>
    /// <typeparam name="TValue">тип параметра</typeparam>
    /// <param name="this">сериализуемый объект</param>
    /// <param name="name">ключ</param>
    /// <returns>значение параметра</returns>
    public static TValue GetValue<TValue>([NotNull] this SerializationInfo @this, [NotNull] string name)
    {
      if (@this == null) throw new ArgumentNullException("this");
      if (name == null) throw new ArgumentNullException("name");

      // SerializationInfo.GetValue throws SerializationException when name is absent. The cast
      // then gives the requested type.
      return (TValue) @this.GetValue(name, typeof (TValue));
    }
  }
}
