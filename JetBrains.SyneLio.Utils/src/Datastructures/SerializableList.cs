using System;
using System.Collections.Generic;

namespace JetBrains.SyneLio.Utils.Datastructures
{
  /// <summary>
  /// A list that persistables keep as a field: XML serialization writes and reads it as its items.
  /// </summary>
  [Serializable]
  public class SerializableList<T> : List<T>
  {
  }
}
